/*
 * Builds the edit screen for a primary document as a hand-written Blazor render tree: a toolbar
 * with a back button, a title and Cancel/Save buttons, followed by a scrollable form area. The
 * component keeps no state and runs no logic of its own; every click and every child notification
 * is passed on to EventCallback parameters, so the parent decides what saving, cancelling and
 * recalculating totals do. The form area can show an error banner and a basis-document banner,
 * then hosts DocumentHeaderForm and DocumentItemsTable, which both receive the same Doc parameter.
 * Sequence numbers are fixed literals: the toolbar uses 2–54, the form area 56–95, and 55 sits
 * between them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using System.Collections.Generic;

namespace ElbeDor.Components.Features.Documents;
using Nomenclature = ElbeDor.Domain.Nomenclature;

public class DocumentEditForm : ComponentBase
{
    /// <summary>
    /// While true, the back, Cancel and Save buttons are all disabled and the Save button shows a
    /// spinner; the disabled attribute is the only guard against repeated clicks.
    /// </summary>
    [Parameter] public bool IsSaving { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    /// <summary>
    /// Handed unchanged to both child components, so a change to the header or to the items reaches
    /// the parent through this one callback.
    /// </summary>
    [Parameter] public EventCallback OnTotalsChanged { get; set; }
    /// <summary>
    /// Passed only to DocumentHeaderForm; the parent gets the new counterparty and can add it to
    /// Counterparties.
    /// </summary>
    [Parameter] public EventCallback<Counterparty> OnCounterpartyCreated { get; set; }

    /// <summary>
    /// Defaults to a fresh instance, so the first render has a document with Id 0 to read even
    /// before the parent sets the parameter.
    /// </summary>
    [Parameter] public PrimaryDocument Doc { get; set; } = new();
    [Parameter] public List<Company> Companies { get; set; } = new();
    [Parameter] public List<Counterparty> Counterparties { get; set; } = new();
    [Parameter] public List<Nomenclature> AvailableNomenclature { get; set; } = new();
    /// <summary>
    /// An empty or whitespace-only value hides the error banner.
    /// </summary>
    [Parameter] public string ErrorMessage { get; set; } = "";

    /// <summary>
    /// Blazor matches elements between renders by their sequence numbers, so each literal must stay
    /// unique and keep its place; renumbering or reusing one can make the diff update the wrong
    /// node.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-content-body");
        RenderToolbar(builder);
        // Uses sequence 55 so that it falls between the toolbar's range and the form area's range.
        builder.AddMarkupContent(55, "\n    ");
        RenderFormArea(builder);
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        // A zero Id marks a document that has not been saved yet; for example, Id 0 gives the
        // plus-file icon and the title "Новий документ", while Id 17 gives the pencil icon and
        // "Редагування документа".
        var isNew = Doc.Id == 0;

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-top-bar w-100");

        // Back button, icon and title
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-title-group overflow-hidden");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary d-flex align-items-center gap-2");
        // The back arrow and the Cancel button both raise OnCancel; no confirmation is asked here,
        // and leaving the page is up to the parent.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(12, "disabled", IsSaving);
        builder.AddAttribute(13, "title", "Повернутися до реєстру документів");
        builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-left\"></i>\n                    ");
        builder.AddMarkupContent(15, "<span class=\"d-none d-sm-inline\">До списку</span>");
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n                <div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>\n                ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "page-icon-box");
        builder.OpenElement(19, "i");
        builder.AddAttribute(20, "class", "bi " + (isNew ? "bi-file-earmark-plus-fill" : "bi-pencil-square") + " fs-5");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n                ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "d-flex flex-column justify-content-center text-truncate");
        builder.OpenElement(24, "h3");
        builder.AddAttribute(25, "class", "page-title text-truncate");
        builder.AddAttribute(26, "style", "font-size: 1.15rem;");
        builder.AddContent(27, isNew ? "Новий документ" : "Редагування документа");
        // The number badge appears only for an existing document whose DocNumber is not blank, so
        // a new document never shows a number even if one is already filled in.
        if (!isNew && !string.IsNullOrWhiteSpace(Doc.DocNumber))
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "doc-number font-monospace text-primary ms-1");
            builder.AddMarkupContent(30, "№ ");
            builder.AddContent(31, Doc.DocNumber);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n                    ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "page-subtitle text-truncate");
        builder.AddContent(35, isNew ? "Оформлення первинного документа" : "Зміна реквізитів та товарних позицій");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(36, "\n            ");

        // Action buttons
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "d-flex align-items-center gap-2 flex-shrink-0");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "btn btn-secondary px-3");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(43, "disabled", IsSaving);
        builder.AddMarkupContent(44, "\n                    Скасувати\n                ");
        builder.CloseElement();

        builder.AddMarkupContent(45, "\n                ");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-2");
        // Only raises OnSave; validation, persistence, and setting IsSaving and ErrorMessage are
        // left to the parent.
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        builder.AddAttribute(50, "disabled", IsSaving);
        // Each branch has its own sequence numbers (51–52 or 53–54), so when IsSaving flips the
        // diff replaces the button content instead of patching it.
        if (IsSaving)
        {
            builder.AddMarkupContent(51, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>\n                        ");
            builder.AddMarkupContent(52, "<span>Збереження...</span>");
        }
        else
        {
            builder.AddMarkupContent(53, "<i class=\"bi bi-check2\"></i>\n                        ");
            builder.AddMarkupContent(54, "<span>Зберегти документ</span>");
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFormArea(RenderTreeBuilder builder)
    {
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "form-scroll-area");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "d-flex flex-column gap-3 w-100");
        builder.AddAttribute(60, "style", "max-width: 1180px; margin: 0 auto;");

        // Placed above the banners and cards so that a save error stays at the top of the scroll
        // area.
        if (!string.IsNullOrWhiteSpace(ErrorMessage))
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "p-3 rounded-3 border d-flex align-items-center gap-3");
            builder.AddAttribute(63, "style", "background-color: var(--danger-subtle); border-color: rgba(234, 67, 53, 0.3) !important;");
            builder.AddMarkupContent(64, "<i class=\"bi bi-exclamation-octagon-fill fs-5 text-danger flex-shrink-0\"></i>\n                    ");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "small fw-medium text-main");
            builder.AddAttribute(67, "style", "line-height: 1.4;");
            builder.AddContent(68, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        // This check uses IsNullOrEmpty, unlike the error check, so a whitespace-only basis text
        // still shows the banner with an empty badge.
        if (!string.IsNullOrEmpty(Doc.BasisDocumentText))
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "p-3 rounded-3 border d-flex align-items-center justify-content-between flex-wrap gap-3");
            builder.AddAttribute(71, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important; border-left: 4px solid var(--warning, #fbbc04) !important;");
            // Static markup sent as one block; only the badge that follows shows values from the
            // document.
            builder.AddMarkupContent(72,
                "<div class=\"d-flex align-items-center gap-3\">" +
                "<div class=\"page-icon-box flex-shrink-0\" style=\"background: var(--warning-subtle); color: var(--warning);\"><i class=\"bi bi-lightning-charge-fill fs-5\"></i></div>\n" +
                "                        <div><div class=\"fw-semibold text-main small\">Документ створено на підставі</div>\n" +
                "                            <div class=\"text-secondary small mt-0.5\">\n" +
                "                                Усі реквізити та товарні позиції імпортовано автоматично.\n" +
                "                            </div></div></div>\n                    ");
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "badge-custom-pill badge-pill-warning font-monospace px-2.5 py-1.5");
            builder.AddAttribute(75, "style", "font-size: 0.8rem;");
            builder.AddMarkupContent(76, "<i class=\"bi bi-link-45deg me-1\"></i>");
            builder.AddContent(77, Doc.BasisDocumentText);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Document header
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "card p-3 border");
        // The header form gets the document together with the company and counterparty lists it
        // offers for selection, plus both callbacks so its edits can reach the parent.
        builder.OpenComponent<DocumentHeaderForm>(80);
        builder.AddComponentParameter(81, "Doc", Doc);
        builder.AddComponentParameter(82, "Companies", Companies);
        builder.AddComponentParameter(83, "Counterparties", Counterparties);
        builder.AddComponentParameter(84, "OnTotalsChanged", EventCallback.Factory.Create(this, OnTotalsChanged));
        builder.AddComponentParameter(85, "OnCounterpartyCreated", EventCallback.Factory.Create<Counterparty>(this, OnCounterpartyCreated));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(86, "\n            ");

        // Document items
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "card p-3 border");
        builder.OpenComponent<DocumentItemsTable>(89);
        // Items is passed separately even though Doc also carries it.
        builder.AddComponentParameter(90, "Items", Doc.Items);
        builder.AddComponentParameter(91, "Doc", Doc);
        builder.AddComponentParameter(92, "AvailableNomenclature", AvailableNomenclature);
        // DocType and HasVat are read when this component renders, so the table sees a change to
        // them only after this component renders again, for example after the parent handles
        // OnTotalsChanged.
        builder.AddComponentParameter(93, "DocType", Doc.DocType);
        builder.AddComponentParameter(94, "HasVat", Doc.HasVat);
        builder.AddComponentParameter(95, "OnTotalsChanged", EventCallback.Factory.Create(this, OnTotalsChanged));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
