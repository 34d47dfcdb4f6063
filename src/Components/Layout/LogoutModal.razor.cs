/*
 * Shows a logout confirmation dialog by wrapping AppModal, passing it fixed title, icon and width
 * settings along with the parent-controlled IsOpen flag. The body names the organisation whose
 * session will end, and the footer offers Cancel and Confirm buttons that only forward to the
 * OnCancel and OnConfirm callbacks. The component keeps no state of its own, so the parent must
 * close it by clearing IsOpen in response to either callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;

namespace ElbeDor.Components.Layout
{
    public class LogoutModal : ComponentBase
    {
        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public string? CompanyName { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }
        [Parameter] public EventCallback OnConfirm { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "Title", "Підтвердження виходу");
            builder.AddComponentParameter(3, "Icon", "bi-box-arrow-right");
            builder.AddComponentParameter(4, "IconColorClass", "text-danger");
            builder.AddComponentParameter(5, "MaxWidth", "440px");
            // The modal's own close action invokes the same OnCancel callback as the Cancel
            // button, so either way of dismissing the dialog is handled the same way by the
            // parent.
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, OnCancel));
            // The body is supplied as AppModal's ChildContent fragment, and the buttons are
            // supplied separately as its FooterContent.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(8, "div");
                body.AddAttribute(9, "class", "text-center py-2");
                body.AddMarkupContent(10, "<div class=\"mb-3 d-inline-flex align-items-center justify-content-center\" style=\"width: 52px; height: 52px; border-radius: 14px; background-color: var(--danger-subtle); color: var(--danger, #f28b82);\"><i class=\"bi bi-box-arrow-right fs-3\"></i></div>\r\n\r\n            ");
                body.AddMarkupContent(11, "<h6 class=\"fw-semibold mb-2 text-main\" style=\"font-size: 0.98rem;\">\r\n                Ви дійсно бажаєте вийти з облікового запису?\r\n            </h6>\r\n            ");

                body.OpenElement(12, "p");
                body.AddAttribute(13, "class", "text-secondary small mb-3");
                body.AddAttribute(14, "style", "font-size: 0.84rem; line-height: 1.45;");
                body.AddMarkupContent(15, "\r\n                Сесію для організації ");
                body.OpenElement(16, "strong");
                body.AddAttribute(17, "class", "text-main");
                body.AddMarkupContent(18, "«");
                // CompanyName is added as text content rather than markup, so it is HTML-encoded.
                // When it is null, a generic organisation label is shown instead.
                body.AddContent(19, CompanyName ?? "Організація");
                body.AddMarkupContent(20, "»");
                body.CloseElement();
                body.AddMarkupContent(21, " буде завершено.\r\n            ");
                body.CloseElement();

                body.AddMarkupContent(22, "\r\n\r\n            ");
                body.AddMarkupContent(23, "<div class=\"p-2.5 rounded-3 border text-start d-flex align-items-center gap-2\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\"><i class=\"bi bi-shield-check text-success flex-shrink-0\" style=\"font-size: 1rem;\"></i>\r\n                <span class=\"text-secondary small\" style=\"font-size: 0.78rem; line-height: 1.35;\">\r\n                    Усі дані збережено в хмарній базі даних. Ви зможете увійти знову в будь-який момент.\r\n                </span></div>");
                body.CloseElement();
            }));
            builder.AddAttribute(24, "FooterContent", (RenderFragment)(footer =>
            {
                footer.OpenElement(25, "button");
                footer.AddAttribute(26, "type", "button");
                footer.AddAttribute(27, "class", "btn btn-secondary px-3");
                // Clicking Cancel invokes OnCancel but does not close the dialog itself. It stays
                // visible until the parent sets IsOpen to false.
                footer.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                footer.AddMarkupContent(29, "\r\n            Скасувати\r\n        ");
                footer.CloseElement();

                footer.AddMarkupContent(30, "\r\n        ");

                footer.OpenElement(31, "button");
                footer.AddAttribute(32, "type", "button");
                footer.AddAttribute(33, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1.5");
                // Confirm only invokes OnConfirm. The logout itself is carried out by whatever
                // handler the parent supplies.
                footer.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
                footer.AddMarkupContent(35, "<i class=\"bi bi-box-arrow-right\"></i>\r\n            ");
                footer.AddMarkupContent(36, "<span>Так, вийти</span>");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
