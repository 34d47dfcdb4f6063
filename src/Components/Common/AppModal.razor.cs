/*
 * Renders a modal dialog over a dimmed full-screen backdrop while IsOpen is true, with a title
 * row, a body from ChildContent and an optional footer. The component never changes IsOpen itself.
 * The close button, and a backdrop click when CloseOnBackdrop allows it, only raise OnClose, and
 * the parent must respond by passing IsOpen false. The stylesheet is emitted as inline markup on
 * every render, whether the dialog is open or closed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Common
{
    public class AppModal : ComponentBase
    {
        /// <summary>
        /// Styles the backdrop as a fixed overlay covering the viewport that centres the dialog.
        /// The dialog is capped at 92vh with overflow hidden, and both animate in over 0.15s.
        /// </summary>
        private const string ModalStyles = """
            <style>
                .app-modal-backdrop {
                    position: fixed !important;
                    inset: 0 !important;
                    top: 0 !important;
                    left: 0 !important;
                    width: 100vw !important;
                    height: 100vh !important;
                    background-color: rgba(0, 0, 0, 0.65) !important;
                    backdrop-filter: blur(3px) !important;
                    display: flex !important;
                    align-items: center !important;
                    justify-content: center !important;
                    z-index: 2050 !important;
                    padding: 16px !important;
                    box-sizing: border-box !important;
                    animation: modalFadeIn 0.15s ease-out;
                }

                .app-modal-dialog {
                    background-color: var(--card-bg, #1e1f20) !important;
                    border: 1px solid var(--card-border, #2e3135) !important;
                    border-radius: 14px !important;
                    box-shadow: 0 16px 48px rgba(0, 0, 0, 0.5) !important;
                    width: 100% !important;
                    display: flex !important;
                    flex-direction: column !important;
                    max-height: 92vh !important;
                    overflow: hidden !important;
                    z-index: 2051 !important;
                    animation: modalPopIn 0.15s ease-out;
                }

                @keyframes modalFadeIn {
                    from {
                        opacity: 0;
                    }

                    to {
                        opacity: 1;
                    }
                }

                @keyframes modalPopIn {
                    from {
                        transform: scale(0.96);
                        opacity: 0;
                    }

                    to {
                        transform: scale(1);
                        opacity: 1;
                    }
                }
            </style>
            """;

        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public string Title { get; set; } = string.Empty;
        [Parameter] public string Icon { get; set; } = string.Empty;
        [Parameter] public string IconColorClass { get; set; } = "text-primary";
        /// <summary>
        /// Inserted as-is into the dialog's inline style, so it must be a complete CSS length such
        /// as 480px or 60rem.
        /// </summary>
        [Parameter] public string MaxWidth { get; set; } = "480px";
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public RenderFragment? FooterContent { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Controls only backdrop clicks; the close button always raises OnClose.
        /// </summary>
        [Parameter] public bool CloseOnBackdrop { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (IsOpen)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "app-modal-backdrop");
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClick));

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "app-modal-dialog");
                builder.AddAttribute(5, "style", "max-width: " + MaxWidth + ";");
                // Without this, a click on a field or button inside the dialog would bubble up to
                // the backdrop handler and close the modal.
                builder.AddEventStopPropagationAttribute(6, "onclick", true);

                // Заголовок
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "app-modal-header");

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "app-modal-title d-flex align-items-center gap-2");
                // The icon element is skipped when Icon is empty. Otherwise the value is used as a
                // Bootstrap Icons class after the bi prefix, for example bi-person.
                if (!string.IsNullOrEmpty(Icon))
                {
                    builder.OpenElement(11, "i");
                    builder.AddAttribute(12, "class", "bi " + Icon + " " + IconColorClass + " fs-5");
                    builder.CloseElement();
                }
                builder.OpenElement(13, "span");
                builder.AddContent(14, Title);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "class", "app-modal-close");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.AddAttribute(19, "title", "Закрити");
                builder.AddMarkupContent(20, "<i class=\"bi bi-x-lg\"></i>");
                builder.CloseElement();

                builder.CloseElement();

                // Тіло
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "app-modal-body");
                // The body wrapper is rendered even when ChildContent is null, which leaves an
                // empty body.
                builder.AddContent(23, ChildContent);
                builder.CloseElement();

                // Підвал
                if (FooterContent != null)
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "app-modal-footer");
                    builder.AddContent(26, FooterContent);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Placed outside the IsOpen check with its own sequence number, so the style frame
            // stays in the render tree while the dialog frames before it are added or removed.
            builder.AddMarkupContent(27, ModalStyles);
        }

        private async Task Close()
        {
            // The parent's handler runs through the EventCallback, and the parent then re-renders;
            // that is where IsOpen gets reset.
            await OnClose.InvokeAsync();
        }

        private async Task HandleBackdropClick()
        {
            // With CloseOnBackdrop false, backdrop clicks do nothing, and the dialog closes only
            // through its button or the parent.
            if (CloseOnBackdrop)
            {
                await Close();
            }
        }
    }
}
