/*
 * Renders a counterparty's tax tab by hand with RenderTreeBuilder. It shows passport fields for
 * individuals, a tax-system select whose options depend on the counterparty type, a role select,
 * an optional hint panel and a VAT switch. Every input is two-way bound through BindConverter and
 * EventCallback binders that write straight into the Counterparty parameter and its Person, so
 * edits change the caller's object. OnParametersSet must create Person before any render, because
 * the passport builders dereference it with the null-forgiving operator. The helper builders are
 * wrapped in regions, so each one numbers its own frames from zero.
 */
using System.Globalization;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElbeDor.Components.Features.Counterparties
{
    public class CounterpartyTaxTab : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Shared inline style for the two bordered panels: the passport block and the tax hint
        /// block.
        /// </summary>
        private const string PanelStyle = "background-color: var(--control-bg); border-color: var(--card-border) !important;";
        /// <summary>
        /// Appended to label content and emitted as raw markup, because Label output goes through
        /// AddMarkupContent.
        /// </summary>
        private const string RequiredMark = " <span class=\"text-danger\">*</span>";

        /// <summary>
        /// Defaults to an empty Counterparty, so rendering has an object to bind to when the parent
        /// sets none.
        /// </summary>
        [Parameter] public ElbeDor.Domain.Counterparty Counterparty { get; set; } = new ElbeDor.Domain.Counterparty();
        /// <summary>
        /// The hint panel is rendered only when this is not null, empty or whitespace. It goes in
        /// through AddContent, so it shows as text, not markup.
        /// </summary>
        [Parameter] public string TaxSystemHint { get; set; } = "";
        /// <summary>
        /// When true, the VAT switch is disabled and a "set by system" badge appears next to its
        /// label.
        /// </summary>
        [Parameter] public bool IsVatLocked { get; set; }
        /// <summary>
        /// Raised only after the tax system select has written the new value into
        /// Counterparty.TaxSystem.
        /// </summary>
        [Parameter] public EventCallback OnTaxSystemChanged { get; set; }
        /// <summary>
        /// Both type checks use ?., so a null Counterparty makes them false instead of throwing.
        /// </summary>
        private bool IsFop => Counterparty?.Type == ElbeDor.Domain.Enums.CounterpartyType.Fop;
        private bool IsPhysPerson => Counterparty?.Type == ElbeDor.Domain.Enums.CounterpartyType.Individual;
        /// <summary>
        /// Creates an empty Person for individuals and FOPs only when none exists, so existing
        /// passport data is kept. The passport section is drawn only for individuals, but it relies
        /// on this having run first.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (Counterparty != null && (IsPhysPerson || IsFop))
            {
                Counterparty.Person ??= new ElbeDor.Domain.Person();
            }
        }
        private async Task HandleTaxChanged()
        {
            await OnTaxSystemChanged.InvokeAsync();
        }
        /// <summary>
        /// Requests a re-render after the passport type changes, so the number field variant and
        /// the issued-by placeholder follow the new type.
        /// </summary>
        private void OnPassportTypeChanged()
        {
            StateHasChanged();
        }
        /// <summary>
        /// Picks a sample authority text for the issued-by field: ID cards and booklets get their
        /// own examples. Foreign passports, an unset type or a missing Person fall through to the
        /// generic prompt.
        /// </summary>
        private string GetIssuedByPlaceholder()
        {
            if (Counterparty.Person?.PassportType == ElbeDor.Domain.Enums.PassportType.IdCard) return "Орган видачі: 7120 або 8011";
            if (Counterparty.Person?.PassportType == ElbeDor.Domain.Enums.PassportType.Booklet) return "Шевченківським РУ ГУ МВС України в м. Києві";
            return "Орган, що видав документ";
        }

        /// <summary>
        /// Sequence numbers are fixed per call site, so conditional blocks keep their own numbers
        /// and the diff can match frames between renders. Regions 2, 6 and 7 let the helpers
        /// restart numbering at zero without clashing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-1");
            // Only individuals get the passport block; FOPs and legal entities go straight to the
            // tax section.
            if (IsPhysPerson)
            {
                builder.OpenRegion(2);
                BuildPassportSection(builder);
                builder.CloseRegion();
            }
            builder.AddMarkupContent(3, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-calculator text-primary fs-6\"></i> <h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main);\">Оподаткування та роль</h6></div>");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row g-3 align-items-center mb-3");
            builder.OpenRegion(6);
            BuildTaxSystemSelect(builder);
            builder.CloseRegion();
            builder.OpenRegion(7);
            BuildRoleSelect(builder);
            builder.CloseRegion();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(TaxSystemHint))
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "p-3 mb-3 rounded-3 border");
                builder.AddAttribute(10, "style", PanelStyle);
                builder.AddMarkupContent(11, "<div class=\"d-flex align-items-center gap-2 mb-1\"><i class=\"bi bi-info-circle-fill text-primary\"></i> <span class=\"fw-semibold small\" style=\"color: var(--text-main);\">Особливості оподаткування:</span></div>");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "small text-secondary fw-medium ps-4");
                builder.AddContent(14, TaxSystemHint);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(15, "<hr class=\"my-4\" style=\"border-color: var(--card-border) !important; opacity: 1;\">");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-check form-switch ms-1");
            builder.OpenElement(18, "input");
            builder.AddAttribute(19, "type", "checkbox");
            builder.AddAttribute(20, "class", "form-check-input");
            builder.AddAttribute(21, "id", "cHasVat");
            // Blazor leaves out a boolean attribute whose value is false, so the switch is enabled
            // whenever IsVatLocked is false.
            builder.AddAttribute(22, "disabled", IsVatLocked);
            // Standard two-way checkbox binding: the formatted value goes into checked, the binder
            // writes HasVat back on change, and SetUpdatesAttributeName tells the renderer that
            // the browser changes checked itself.
            builder.AddAttribute(23, "checked", BindConverter.FormatValue(Counterparty.HasVat));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { Counterparty.HasVat = value; }, Counterparty.HasVat));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.OpenElement(25, "label");
            builder.AddAttribute(26, "class", "form-check-label fw-medium small");
            builder.AddAttribute(27, "for", "cHasVat");
            builder.AddAttribute(28, "style", "color: var(--text-main);");
            builder.AddContent(29, TaxConstants.VatPayerTitle);
            if (IsVatLocked)
            {
                builder.AddMarkupContent(30, "<span class=\"badge-custom-pill ms-2 font-monospace\" style=\"font-size: 0.72rem;\">встановлено системою</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Expects Counterparty.Person to be non-null, as ensured by OnParametersSet. The first row
        /// holds document type, number and issue date. The second row holds the issuing authority
        /// and the UNZR record number.
        /// </summary>
        private void BuildPassportSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-3 mb-3 rounded-3 border");
            builder.AddAttribute(2, "style", PanelStyle);
            builder.AddMarkupContent(3, "<div class=\"d-flex align-items-center gap-2 mb-3\"><i class=\"bi bi-card-text text-secondary\"></i> <span class=\"fw-semibold small text-uppercase\" style=\"color: var(--text-secondary); font-size: 0.76rem; letter-spacing: 0.3px;\">Паспортні дані (для договорів ЦПХ та оренди)</span></div>");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row g-3 mb-3");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-md-4");
            builder.AddMarkupContent(8, Label("Тип документа"));
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", "form-select form-select-sm");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(Counterparty.Person!.PassportType));
            // The binder parses the selected option text back into a PassportType, stores it, then
            // re-renders so the fields below switch to match.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder<PassportType>(this, value =>
            {
                Counterparty.Person!.PassportType = value;
                OnPassportTypeChanged();
                return Task.CompletedTask;
            }, Counterparty.Person.PassportType));
            builder.SetUpdatesAttributeName("value");
            // Option values are enum members, so the rendered value is the member name, which the
            // PassportType binder can parse back.
            AddOption(builder, 13, PassportType.IdCard, EnumDisplayExtensions.ToDisplayName(PassportType.IdCard) + " (паспорт нового зразка)");
            AddOption(builder, 14, PassportType.Booklet, EnumDisplayExtensions.ToDisplayName(PassportType.Booklet) + " (зразка 1994 р.)");
            AddOption(builder, 15, PassportType.Foreign, EnumDisplayExtensions.ToDisplayName(PassportType.Foreign));
            builder.CloseElement();
            builder.CloseElement();

            // Each document type gets its own sequence number (16, 17 or 18), so changing type
            // replaces the field instead of patching it. All three bind the same
            // PassportSeriesNumber, so a typed value carries over after a switch.
            if (Counterparty.Person?.PassportType == PassportType.Booklet)
            {
                AddPassportNumberField(builder, 16, "Серія та номер паспорта", "form-control form-control-sm font-monospace", "10", null, "АА 123456");
            }
            else if (Counterparty.Person?.PassportType == PassportType.IdCard)
            {
                // A maxlength of 9 with numeric inputmode brings up a digit keypad on mobile, but
                // the browser still accepts non-digits.
                AddPassportNumberField(builder, 17, "Номер ID-картки (9 цифр)", "form-control form-control-sm font-monospace", "9", "numeric", "123456789");
            }
            else
            {
                // text-uppercase only changes how the text looks; the stored string keeps the case
                // the user typed.
                AddPassportNumberField(builder, 18, "Номер закордонного паспорта", "form-control form-control-sm font-monospace text-uppercase", "9", null, "FF 123456");
            }
            // The issue date shares the first row with the type and number columns, giving three
            // col-md-4 cells.
            AddIssueDateField(builder, 19);
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "row g-3");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "col-md-8");
            builder.AddMarkupContent(24, Label("Орган, що видав документ"));
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "form-control form-control-sm");
            builder.AddAttribute(27, "placeholder", GetIssuedByPlaceholder());
            builder.AddAttribute(28, "value", BindConverter.FormatValue(Counterparty.Person!.PassportIssuedBy));
            builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => { Counterparty.Person!.PassportIssuedBy = value; }, Counterparty.Person.PassportIssuedBy));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "col-md-4");
            // The label content carries its own markup span, which Label passes through unencoded.
            builder.AddMarkupContent(32, Label("Запис № (УНЗР) <span class=\"text-muted small\">(якщо є)</span>"));
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "class", "form-control form-control-sm font-monospace");
            // 14 fits the placeholder pattern: 8 date digits, a hyphen and 5 more characters make
            // 8 + 1 + 5 = 14.
            builder.AddAttribute(35, "maxlength", "14");
            builder.AddAttribute(36, "placeholder", "РРРРММДД-ХХХХХ");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(Counterparty.Person.Unzr));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => { Counterparty.Person!.Unzr = value; }, Counterparty.Person.Unzr));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wrapped in a region keyed by the caller's sequence, so the inner frames can use 0–9 in
        /// every variant. Frame 6 is emitted only when an input mode is given, and the attribute is
        /// left out when it is null.
        /// </summary>
        private void AddPassportNumberField(RenderTreeBuilder builder, int sequence, string label, string inputClass, string maxLength, string? inputMode, string placeholder)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-4");
            builder.AddMarkupContent(2, Label(label + RequiredMark));
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "class", inputClass);
            builder.AddAttribute(5, "maxlength", maxLength);
            if (inputMode != null)
            {
                builder.AddAttribute(6, "inputmode", inputMode);
            }
            builder.AddAttribute(7, "placeholder", placeholder);
            builder.AddAttribute(8, "value", BindConverter.FormatValue(Counterparty.Person!.PassportSeriesNumber));
            builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, value => { Counterparty.Person!.PassportSeriesNumber = value; }, Counterparty.Person.PassportSeriesNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Formats and parses with "yyyy-MM-dd" in the invariant culture, the value format an HTML
        /// date input uses. A null date shows an empty field, and clearing the field binds back
        /// null.
        /// </summary>
        private void AddIssueDateField(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-4");
            builder.AddMarkupContent(2, Label("Дата видачі"));
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "date");
            builder.AddAttribute(5, "class", "form-control form-control-sm");
            builder.AddAttribute(6, "value", BindConverter.FormatValue(Counterparty.Person!.PassportIssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => { Counterparty.Person!.PassportIssueDate = value; }, Counterparty.Person.PassportIssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The options depend on the type. FOPs get five systems (single-tax groups 1–3 and
        /// general), legal entities get group 3 and general, and every other type gets one
        /// non-payer option.
        /// </summary>
        private void BuildTaxSystemSelect(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-6");
            builder.AddMarkupContent(2, Label("Система оподаткування"));
            builder.OpenElement(3, "select");
            builder.AddAttribute(4, "class", "form-select");
            builder.AddAttribute(5, "value", BindConverter.FormatValue(Counterparty.TaxSystem));
            // The async handler stores the new value before awaiting the parent callback, so the
            // parent reads the updated TaxSystem when it recomputes the hint or VAT lock.
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder<TaxSystemType?>(this, async value =>
            {
                Counterparty.TaxSystem = value;
                await HandleTaxChanged();
            }, Counterparty.TaxSystem));
            builder.SetUpdatesAttributeName("value");
            // Options in different branches use distinct sequence numbers (7–11, 12–14, 15–17), so
            // switching type never reuses a frame for a different option.
            if (IsFop)
            {
                AddOption(builder, 7, TaxSystemType.SingleTaxGroup1, "Єдиний податок — 1 група");
                AddOption(builder, 8, TaxSystemType.SingleTaxGroup2, "Єдиний податок — 2 група");
                AddOption(builder, 9, TaxSystemType.SingleTaxGroup3_5Pct, SingleTaxGroup3Text(5.0m, "без ПДВ"));
                AddOption(builder, 10, TaxSystemType.SingleTaxGroup3_3Pct, SingleTaxGroup3Text(3.0m, "+ ПДВ"));
                AddOption(builder, 11, TaxSystemType.General, "Загальна система оподаткування");
            }
            else if (Counterparty.Type == CounterpartyType.LegalEntity)
            {
                AddOption(builder, 12, TaxSystemType.SingleTaxGroup3_5Pct, SingleTaxGroup3Text(5.0m, "без ПДВ"));
                AddOption(builder, 13, TaxSystemType.SingleTaxGroup3_3Pct, SingleTaxGroup3Text(3.0m, "+ ПДВ"));
                AddOption(builder, 14, TaxSystemType.General, "Загальна система (" + TaxConstants.CorporateProfitTaxTitle + ")");
            }
            else
            {
                // The single non-payer option gets a value attribute with no given value. Picking
                // it sends an empty string, which the nullable TaxSystemType binder takes as no
                // value.
                builder.OpenElement(15, "option");
                builder.AddAttribute(16, "value");
                builder.AddContent(17, "Неплатник (Фізична особа без статусу ФОП)");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The role select is non-nullable and offers exactly three roles. If the current Role is
        /// none of them, the browser shows no matching option.
        /// </summary>
        private void BuildRoleSelect(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-6");
            builder.AddMarkupContent(2, Label("Роль контрагента в системі"));
            builder.OpenElement(3, "select");
            builder.AddAttribute(4, "class", "form-select");
            builder.AddAttribute(5, "value", BindConverter.FormatValue(Counterparty.Role));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder<CounterpartyRole>(this, value => { Counterparty.Role = value; }, Counterparty.Role));
            builder.SetUpdatesAttributeName("value");
            AddOption(builder, 7, CounterpartyRole.Universal, "Універсальний (Покупець + Постачальник)");
            AddOption(builder, 8, CounterpartyRole.Customer, "Покупець (Клієнт)");
            AddOption(builder, 9, CounterpartyRole.Supplier, "Постачальник");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Each option sits in its own region, so its inner frames are always numbered 0–2 whatever
        /// sequence the caller passes. The value is taken as object and turned into attribute text
        /// by the renderer.
        /// </summary>
        private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros, so 5.0m with "без ПДВ" gives "Єдиний податок — 3
        /// група (5% без ПДВ)".
        /// </summary>
        private static string SingleTaxGroup3Text(decimal rate, string vatNote)
        {
            return $"Єдиний податок — 3 група ({rate:0.##}% {vatNote})";
        }

        /// <summary>
        /// Content is put into the label as raw markup so callers can include spans such as
        /// RequiredMark. The label has no for attribute, so clicking it does not focus the field.
        /// </summary>
        private static string Label(string content)
        {
            return $"<label class=\"form-label small fw-medium mb-1\">{content}</label>";
        }
    }
}
