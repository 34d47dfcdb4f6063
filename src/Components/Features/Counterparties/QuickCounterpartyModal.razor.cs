/*
 * Renders a modal form that creates a counterparty quickly, checks and normalizes the typed data,
 * saves it through CounterpartyService and hands the new record to the parent. BuildRenderTree
 * wraps the body and footer fragments in AppModal. The body helpers read the private form fields,
 * and their change binders write back into those fields. Changing the type or the tax system runs
 * OnTypeChanged or OnTaxSystemChanged, which keep the tax system and the VAT switch consistent
 * with each other. OnParametersSet resets the form each time IsOpen turns from false to true.
 * SaveCounterparty validates the input, builds the Counterparty (with a Person for non-legal
 * types), saves it, raises OnCounterpartySaved and then asks the parent to close through OnClose.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ElbeDor.Components.Features.Counterparties
{
    public class QuickCounterpartyModal : ComponentBase
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private TaxService TaxService { get; set; } = default!;
        [Inject] private CounterpartyService CounterpartyService { get; set; } = default!;

        /// <summary>
        /// Passed straight to AppModal and never changed here, so closing the dialog depends on the
        /// parent reacting to OnClose.
        /// </summary>
        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Raised with the new Counterparty only after SaveAsync has completed, and before OnClose
        /// is raised.
        /// </summary>
        [Parameter] public EventCallback<ElbeDor.Domain.Counterparty> OnCounterpartySaved { get; set; }
        /// <summary>
        /// Copied into newCpRole only when the dialog opens, so changing it while the dialog is
        /// open does not affect the form.
        /// </summary>
        [Parameter] public ElbeDor.Domain.Enums.CounterpartyRole InitialRole { get; set; } = ElbeDor.Domain.Enums.CounterpartyRole.Universal;

        // Quick form fields
        private ElbeDor.Domain.Enums.CounterpartyType newCpType = ElbeDor.Domain.Enums.CounterpartyType.LegalEntity;
        /// <summary>
        /// Holds one of the dropdown values or the sentinel "OTHER". The sentinel shows the custom
        /// prefix box and makes SaveCounterparty use customLegalPrefix instead.
        /// </summary>
        private string selectedLegalPrefix = "ТОВ";
        private string customLegalPrefix = "";
        private string newCpName = string.Empty;
        private string newCpTaxId = string.Empty;
        /// <summary>
        /// Null only for Individual, where OnTypeChanged sets it. Otherwise it holds one of the
        /// values offered for the current type.
        /// </summary>
        private ElbeDor.Domain.Enums.TaxSystemType? newCpTaxSystem = ElbeDor.Domain.Enums.TaxSystemType.General;
        private ElbeDor.Domain.Enums.CounterpartyRole newCpRole = ElbeDor.Domain.Enums.CounterpartyRole.Universal;
        private string newCpIban = string.Empty;
        private bool newCpHasVat;
        /// <summary>
        /// True when OnTaxSystemChanged has forced newCpHasVat, which disables the VAT switch.
        /// </summary>
        private bool isVatLocked;

        /// <summary>
        /// True while a save runs. It disables every input and both buttons, and it makes Close and
        /// SaveCounterparty return early.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Holds IsOpen from the previous OnParametersSet call and is used to detect the
        /// closed-to-open transition.
        /// </summary>
        private bool wasOpen;

        /// <summary>
        /// Legal forms recognized at the start of a typed name. The list also holds ПАТ and БФ,
        /// which the form dropdown does not offer as separate values.
        /// </summary>
        private static readonly string[] StandardPrefixes = new[] { "ТОВ", "ПП", "АТ", "ПрАТ", "ПАТ", "ФГ", "ГО", "БО", "БФ", "КП", "КНП" };

        /// <summary>
        /// The two rates appear only in the option labels built by RenderTaxSystemOptions; no
        /// calculation here uses them.
        /// </summary>
        private const decimal SingleTaxGroup3RateWithoutVat = 5.0m;
        private const decimal SingleTaxGroup3RateWithVat = 3.0m;

        private const string IconLabelStyle = "font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;";
        /// <summary>
        /// Opens a label element without closing it, so callers append the text and
        /// "&lt;/label&gt;".
        /// </summary>
        private const string SectionLabelStart = "<label class=\"form-label mb-1 text-secondary small\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600;\">";

        /// <summary>
        /// Sequence numbers are fixed literals, as Blazor's diffing expects. The body and footer
        /// are passed as RenderFragment delegates, so AppModal decides where they render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElbeDor.Components.Common.AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "Title", "Швидке створення контрагента");
            builder.AddComponentParameter(3, "Icon", "bi-person-plus-fill");
            builder.AddComponentParameter(4, "IconColorClass", "text-primary");
            builder.AddComponentParameter(5, "MaxWidth", "560px");
            // The modal's own close action and the Cancel button both go through Close, which does
            // nothing while a save runs.
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderBody);
            builder.AddComponentParameter(8, "FooterContent", (RenderFragment)RenderFooter);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each section helper opens its own region, so the numbers inside restart at 0 and cannot
        /// collide with the ones passed here.
        /// </summary>
        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-3");

            RenderTypeSelect(builder, 2);

            // The two branches use different sequence numbers (3 and 4), so a type switch makes
            // the diff replace the block instead of patching one layout into the other.
            if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.LegalEntity)
                RenderLegalEntityFields(builder, 3);
            else
                RenderPersonFields(builder, 4);

            RenderTaxAndRole(builder, 5);
            RenderIbanAndVat(builder, 6);

            builder.CloseElement();
        }

        private void RenderTypeSelect(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddMarkupContent(1, RequiredIconLabel("bi-diagram-3", "Тип контрагента"));

            builder.OpenElement(2, "select");
            builder.AddAttribute(3, "class", "form-select fw-medium");
            builder.AddAttribute(4, "disabled", isLoading);
            builder.AddAttribute(5, "style", "height: 38px;");
            // The select is bound by hand. Its value is formatted from newCpType, and the binder
            // parses the chosen option back to the enum before calling OnTypeChanged, so a type
            // change at once resets the tax system and the VAT lock.
            builder.AddAttribute(6, "value", BindConverter.FormatValue(newCpType));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<ElbeDor.Domain.Enums.CounterpartyType>(this, value =>
            {
                newCpType = value;
                OnTypeChanged();
            }, newCpType));
            // Tells Blazor that the onchange handler updates "value", so the element's live value
            // stays matched with the field during diffing.
            builder.SetUpdatesAttributeName("value");
            // Each AddOption call uses three sequence numbers (element, value, text), which is why
            // the numbers step by 3.
            AddOption(builder, 8, ElbeDor.Domain.Enums.CounterpartyType.LegalEntity, "🏢 Юридична особа (ТОВ, ПП, АТ, ГО...)");
            AddOption(builder, 11, ElbeDor.Domain.Enums.CounterpartyType.Fop, "👤 ФОП (Фізична особа-підприємець)");
            AddOption(builder, 14, ElbeDor.Domain.Enums.CounterpartyType.Individual, "🧍 Фізична особа (Громадянин / ЦПХ)");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        private void RenderLegalEntityFields(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-4");
            builder.AddMarkupContent(4, "<label class=\"form-label mb-1 text-secondary small fw-semibold\" style=\"font-size: 0.74rem; text-transform: uppercase;\">Форма</label>");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "class", "form-select fw-medium");
            builder.AddAttribute(7, "style", "height: 38px;");
            builder.AddAttribute(8, "disabled", isLoading);
            builder.AddAttribute(9, "value", BindConverter.FormatValue(selectedLegalPrefix));
            // Changing the prefix only stores it and leaves the typed name untouched.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => selectedLegalPrefix = value, selectedLegalPrefix));
            builder.SetUpdatesAttributeName("value");
            AddOption(builder, 11, "ТОВ", "ТОВ");
            AddOption(builder, 14, "ПП", "ПП");
            AddOption(builder, 17, "АТ", "АТ");
            AddOption(builder, 20, "ПрАТ", "ПрАТ");
            AddOption(builder, 23, "ФГ", "ФГ");
            AddOption(builder, 26, "ГО", "ГО");
            // The option shown as "БО / БФ" stores "БО".
            AddOption(builder, 29, "БО", "БО / БФ");
            AddOption(builder, 32, "КП", "КП");
            AddOption(builder, 35, "КНП", "КНП");
            AddOption(builder, 38, "OTHER", "Інше...");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-8");
            builder.AddMarkupContent(43, "<label class=\"form-label mb-1 text-secondary small fw-semibold\" style=\"font-size: 0.74rem; text-transform: uppercase;\">Найменування <span class=\"text-danger\">*</span></label>");
            // Only the placeholder example changes when "АТ" is chosen. A prefix typed into the
            // name itself is detected by SaveCounterparty and takes precedence over this dropdown.
            RenderTextInput(builder, 44, "form-control", "height: 38px;", null,
                selectedLegalPrefix == "АТ" ? "Райффайзен Банк" : "Альфа-Трейд",
                newCpName, value => newCpName = value);
            builder.CloseElement();

            builder.CloseElement();

            // The custom text is kept in customLegalPrefix if another prefix is chosen later, but
            // it is used only while "OTHER" is selected.
            if (selectedLegalPrefix == "OTHER")
            {
                // Numbers 45–56 continue after the first row, so this optional block and the
                // tax-ID row keep stable positions whether or not the block renders.
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "row g-2");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "col-12");
                builder.AddMarkupContent(49, "<label class=\"form-label mb-1 text-secondary small\" style=\"font-size: 0.74rem;\">Вкажіть власну форму або залиште порожнім:</label>");
                RenderTextInput(builder, 50, "form-control form-control-sm text-uppercase font-monospace", "height: 34px;", null,
                    "напр. ДП, ОСББ", customLegalPrefix, value => customLegalPrefix = value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "row g-2");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-12");
            builder.AddMarkupContent(55, RequiredIconLabel("bi-fingerprint", "Код ЄДРПОУ (8 цифр)"));
            // The maxlength values 8 and 10 here and in the other inputs mirror the exact
            // lengths SaveCounterparty requires.
            RenderTextInput(builder, 56, "form-control font-monospace text-uppercase", "height: 38px;", "8",
                "12345678", newCpTaxId, value => newCpTaxId = value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// Serves both Fop and Individual. newCpName and newCpTaxId are shared with the
        /// legal-entity layout, so typed text survives a type switch.
        /// </summary>
        private void RenderPersonFields(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-7");
            builder.AddMarkupContent(4, RequiredIconLabel("bi-tag", "ПІБ підприємця / особи"));
            RenderTextInput(builder, 5, "form-control", "height: 38px;", null,
                "Петренко Петро Петрович", newCpName, value => newCpName = value);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-md-5");
            builder.AddMarkupContent(8, RequiredIconLabel("bi-fingerprint", "РНОКПП (10 цифр)"));
            RenderTextInput(builder, 9, "form-control font-monospace text-uppercase", "height: 38px;", "10",
                "1234567890", newCpTaxId, value => newCpTaxId = value);
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseRegion();
        }

        private void RenderTaxAndRole(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-7");
            builder.AddMarkupContent(4, SectionLabelStart + "Система оподаткування</label>");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "class", "form-select form-select-sm fw-medium");
            builder.AddAttribute(7, "style", "height: 36px;");
            builder.AddAttribute(8, "disabled", isLoading);
            // For Individual the field is null, and the list offers only the non-payer option.
            builder.AddAttribute(9, "value", BindConverter.FormatValue(newCpTaxSystem));
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<ElbeDor.Domain.Enums.TaxSystemType?>(this, value =>
            {
                newCpTaxSystem = value;
                // Picking a tax system recomputes the VAT switch and its lock.
                OnTaxSystemChanged();
            }, newCpTaxSystem));
            builder.SetUpdatesAttributeName("value");
            RenderTaxSystemOptions(builder, 11);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-md-5");
            builder.AddMarkupContent(14, SectionLabelStart + "Роль</label>");
            builder.OpenElement(15, "select");
            builder.AddAttribute(16, "class", "form-select form-select-sm fw-medium");
            builder.AddAttribute(17, "style", "height: 36px;");
            builder.AddAttribute(18, "disabled", isLoading);
            builder.AddAttribute(19, "value", BindConverter.FormatValue(newCpRole));
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder<ElbeDor.Domain.Enums.CounterpartyRole>(this, value => newCpRole = value, newCpRole));
            builder.SetUpdatesAttributeName("value");
            AddOption(builder, 21, ElbeDor.Domain.Enums.CounterpartyRole.Universal, "Універсальний");
            AddOption(builder, 24, ElbeDor.Domain.Enums.CounterpartyRole.Customer, "Покупець");
            AddOption(builder, 27, ElbeDor.Domain.Enums.CounterpartyRole.Supplier, "Постачальник");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// The offered systems depend on newCpType: five for Fop, three for LegalEntity and one
        /// non-payer option for Individual. Each branch has its own sequence range (0–14, 20–28,
        /// 30–32), so a type switch replaces the options rather than patching them.
        /// </summary>
        private void RenderTaxSystemOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.Fop)
            {
                AddOption(builder, 0, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup1, "Єдиний податок — 1 група");
                AddOption(builder, 3, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup2, "Єдиний податок — 2 група");
                AddOption(builder, 6, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup3_5Pct, $"Єдиний податок — 3 група ({SingleTaxGroup3RateWithoutVat:0.##}% без ПДВ)");
                AddOption(builder, 9, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup3_3Pct, $"Єдиний податок — 3 група ({SingleTaxGroup3RateWithVat:0.##}% + ПДВ)");
                AddOption(builder, 12, ElbeDor.Domain.Enums.TaxSystemType.General, "Загальна система оподаткування");
            }
            else if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.LegalEntity)
            {
                AddOption(builder, 20, ElbeDor.Domain.Enums.TaxSystemType.General, $"Загальна система ({ElbeDor.Domain.TaxConstants.CorporateProfitTaxTitle})");
                AddOption(builder, 23, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup3_5Pct, $"Єдиний податок — 3 група ({SingleTaxGroup3RateWithoutVat:0.##}% без ПДВ)");
                AddOption(builder, 26, ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup3_3Pct, $"Єдиний податок — 3 група ({SingleTaxGroup3RateWithVat:0.##}% + ПДВ)");
            }
            else
            {
                // This option maps to no enum value, and OnTypeChanged has already set
                // newCpTaxSystem to null for Individual.
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value");
                builder.AddContent(32, "Неплатник (Фізична особа)");
                builder.CloseElement();
            }

            builder.CloseRegion();
        }

        private void RenderIbanAndVat(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2 align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-8");
            builder.AddMarkupContent(4, SectionLabelStart + "Рахунок IBAN (необов'язково)</label>");
            RenderTextInput(builder, 5, "form-control form-control-sm font-monospace text-uppercase", "height: 36px;", null,
                "UA213052990000026001234567890", newCpIban, value => newCpIban = value);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-md-4 pt-md-3");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "form-check form-switch ms-1");

            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "class", "form-check-input");
            builder.AddAttribute(12, "type", "checkbox");
            builder.AddAttribute(13, "id", "quickCpVatCheck");
            // Disabled whenever OnTaxSystemChanged has forced the value, which covers Individual
            // and every tax system except General.
            builder.AddAttribute(14, "disabled", isVatLocked || isLoading);
            builder.AddAttribute(15, "checked", BindConverter.FormatValue(newCpHasVat));
            // The binder only writes newCpHasVat and does not re-run OnTaxSystemChanged.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => newCpHasVat = value, newCpHasVat));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();

            builder.OpenElement(17, "label");
            builder.AddAttribute(18, "class", "form-check-label small fw-medium text-main");
            builder.AddAttribute(19, "for", "quickCpVatCheck");
            builder.AddContent(20, ElbeDor.Domain.TaxConstants.VatPayerTitle);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseRegion();
        }

        private void RenderFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-secondary px-3.5");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(4, "disabled", isLoading);
            builder.AddContent(5, "Скасувати");
            builder.CloseElement();

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
            // The button is disabled during a save, and SaveCounterparty also checks isLoading, so
            // a second click while saving has no effect.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCounterparty));
            builder.AddAttribute(10, "disabled", isLoading);
            // The spinner and the idle content use different sequence numbers (11–12 and 13–14),
            // so the diff swaps them cleanly.
            if (isLoading)
            {
                builder.AddMarkupContent(11, "<div class=\"spinner-border spinner-border-sm\" role=\"status\"></div>");
                builder.AddMarkupContent(12, "<span>Збереження...</span>");
            }
            else
            {
                builder.AddMarkupContent(13, "<i class=\"bi bi-check2\"></i>");
                builder.AddMarkupContent(14, "<span>Створити та вибрати</span>");
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Shared text box. The setter runs on the change event, which fires when the edit is
        /// committed (usually on leaving the box), not on each keystroke.
        /// </summary>
        private void RenderTextInput(RenderTreeBuilder builder, int sequence, string cssClass, string style, string? maxLength, string placeholder, string value, Action<string> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            builder.AddAttribute(2, "class", cssClass);
            builder.AddAttribute(3, "style", style);
            // The attribute is added only when a length is given. Null leaves the box unrestricted
            // in the browser.
            if (maxLength != null)
                builder.AddAttribute(4, "maxlength", maxLength);
            builder.AddAttribute(5, "placeholder", placeholder);
            builder.AddAttribute(6, "disabled", isLoading);
            builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
            // The setter receives the raw string; trimming and all checks happen only in
            // SaveCounterparty.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Writes one option using sequence, sequence + 1 and sequence + 2, so callers must leave a
        /// gap of three between options.
        /// </summary>
        private static void AddOption(RenderTreeBuilder builder, int sequence, object? value, string text)
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", value);
            builder.AddContent(sequence + 2, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Builds label markup with the icon class, the text and a red asterisk. It is used for the
        /// fields that SaveCounterparty rejects when empty.
        /// </summary>
        private static string RequiredIconLabel(string icon, string text)
        {
            return "<label class=\"form-label d-flex align-items-center gap-1.5 mb-1 text-secondary\" style=\"" + IconLabelStyle + "\">"
                + "<i class=\"bi " + icon + " text-muted\"></i> "
                + "<span>" + text + " <span class=\"text-danger\">*</span></span></label>";
        }

        /// <summary>
        /// Runs when the dialog opens: resets all fields to their defaults, takes the role from
        /// InitialRole and recomputes the VAT lock. Later parameter updates keep the user's input.
        /// </summary>
        protected override void OnParametersSet()
        {
            // True only on the false-to-true transition, so parent re-renders while the dialog
            // stays open do not wipe the user's input.
            bool opening = IsOpen && !wasOpen;
            // Updated on every call, including the one that closes the dialog, so the next opening
            // is detected again.
            wasOpen = IsOpen;
            if (opening)
            {
                newCpType = ElbeDor.Domain.Enums.CounterpartyType.LegalEntity;
                selectedLegalPrefix = "ТОВ";
                customLegalPrefix = "";
                newCpName = string.Empty;
                newCpTaxId = string.Empty;
                newCpTaxSystem = ElbeDor.Domain.Enums.TaxSystemType.General;
                newCpRole = InitialRole;
                newCpIban = string.Empty;
                newCpHasVat = false;
                isVatLocked = false;
                isLoading = false;
                // With LegalEntity and General restored, this unlocks the VAT switch and leaves it
                // off.
                OnTaxSystemChanged();
            }
        }

        /// <summary>
        /// Picks a default tax system for the new type (General for LegalEntity, SingleTaxGroup2
        /// for Fop, null for Individual) and then recomputes VAT. For example, switching to Fop
        /// selects group 2, so the VAT switch is turned off and locked.
        /// </summary>
        private void OnTypeChanged()
        {
            if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.LegalEntity)
                newCpTaxSystem = ElbeDor.Domain.Enums.TaxSystemType.General;
            else if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.Fop)
                newCpTaxSystem = ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup2;
            else
                newCpTaxSystem = null;

            OnTaxSystemChanged();
        }

        private void OnTaxSystemChanged()
        {
            // Individual, or no tax system at all: VAT is forced off and locked.
            if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.Individual || newCpTaxSystem == null)
            {
                newCpHasVat = false;
                isVatLocked = true;
                return;
            }

            // For the 3% group-3 rate the VAT switch is forced on and locked.
            if (newCpTaxSystem == ElbeDor.Domain.Enums.TaxSystemType.SingleTaxGroup3_3Pct)
            {
                newCpHasVat = true;
                isVatLocked = true;
            }
            else if (newCpTaxSystem == ElbeDor.Domain.Enums.TaxSystemType.General)
            {
                isVatLocked = false;
            }
            else
            {
                newCpHasVat = false;
                isVatLocked = true;
            }
        }

        private async Task SaveCounterparty()
        {
            // Stops a second run while the first save is still pending.
            if (isLoading) return;

            // Trimmed copies are validated and saved while the fields keep the raw text, so after
            // a failed check the user still sees what was typed.
            var name = newCpName.Trim();
            var taxId = newCpTaxId.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                Toast.ShowWarning("Вкажіть найменування або ПІБ контрагента.", "Увага");
                return;
            }

            if (string.IsNullOrWhiteSpace(taxId))
            {
                Toast.ShowWarning("Вкажіть податковий номер (ЄДРПОУ або ІПН).", "Увага");
                return;
            }

            // Only digits may remain after trimming, so "1234 5678" or "1234-5678" is rejected
            // here.
            if (!Regex.IsMatch(taxId, @"^\d+$"))
            {
                Toast.ShowWarning("Код ЄДРПОУ / ІПН повинен містити виключно цифри.", "Увага");
                return;
            }

            // LegalEntity needs exactly 8 digits, and Fop or Individual exactly 10. A 9-digit
            // number fails whichever type is chosen.
            if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.LegalEntity && taxId.Length != 8)
            {
                Toast.ShowWarning("Код ЄДРПОУ юридичної особи повинен складатися рівно з 8 цифр.", "Увага");
                return;
            }
            if (newCpType != ElbeDor.Domain.Enums.CounterpartyType.LegalEntity && taxId.Length != 10)
            {
                Toast.ShowWarning("РНОКПП (ІПН) фізичної особи або ФОП повинен складатися рівно з 10 цифр.", "Увага");
                return;
            }

            // The IBAN is optional: empty or whitespace input is saved as null.
            string? normalizedIban = null;
            if (!string.IsNullOrWhiteSpace(newCpIban))
            {
                // For example, "ua21 3052 9900 0002 6001 2345 6789 0" becomes
                // "UA213052990000026001234567890", which has 29 characters and passes. Only the UA
                // start and the total length are checked.
                normalizedIban = Regex.Replace(newCpIban, @"\s+", "").ToUpper();
                if (!normalizedIban.StartsWith("UA") || normalizedIban.Length != 29)
                {
                    Toast.ShowWarning("Номер IBAN повинен починатися з UA та містити рівно 29 символів.", "Увага");
                    return;
                }
            }

            // Set, and a render requested, before the first await, so the spinner and the disabled
            // inputs show while the save runs.
            isLoading = true;
            StateHasChanged();

            try
            {
                string finalName;
                if (newCpType == ElbeDor.Domain.Enums.CounterpartyType.LegalEntity)
                {
                    // Strips spaces, straight quotes and guillemets from both ends of the name.
                    string cleanPureName = name.Trim(' ', '"', '«', '»');
                    // The prefix must be followed by a space, a quote or «, so "ПППлюс" does not
                    // match "ПП". For example, `тов «Альфа»` trims to `тов «Альфа`, which matches
                    // "ТОВ" followed by a space ignoring case.
                    string? detectedPrefix = StandardPrefixes.FirstOrDefault(p =>
                        cleanPureName.StartsWith(p + " ", StringComparison.OrdinalIgnoreCase) ||
                        cleanPureName.StartsWith(p + "\"", StringComparison.OrdinalIgnoreCase) ||
                        cleanPureName.StartsWith(p + "«", StringComparison.OrdinalIgnoreCase)
                    );

                    if (detectedPrefix != null)
                    {
                        // Continuing that example, the text after "ТОВ" is trimmed to `Альфа`, and
                        // the saved name is `ТОВ "Альфа"`.
                        string pureCore = cleanPureName.Substring(detectedPrefix.Length).Trim(' ', '"', '«', '»');
                        // The detected prefix is upper-cased and overrides the dropdown, so a
                        // typed ПрАТ is written as ПРАТ.
                        finalName = detectedPrefix.ToUpper() + " \"" + pureCore + "\"";
                    }
                    else
                    {
                        // Without a typed prefix, the dropdown value or, for "OTHER", the custom
                        // text is used. An empty custom prefix leaves the bare name without
                        // quotes.
                        string activePref = (selectedLegalPrefix == "OTHER") ? customLegalPrefix.Trim() : selectedLegalPrefix.Trim();
                        finalName = !string.IsNullOrWhiteSpace(activePref) ? activePref + " \"" + cleanPureName + "\"" : cleanPureName;
                    }
                }
                else
                {
                    // Removes every "ФОП" ignoring case and re-adds it at the front only for Fop,
                    // so "фоп Петренко Петро" becomes "ФОП Петренко Петро". Individual names never
                    // carry it.
                    string cleanName = name.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
                    finalName = (newCpType == ElbeDor.Domain.Enums.CounterpartyType.Fop) ? "ФОП " + cleanName : cleanName;
                }

                // TaxId holds the trimmed digits, and TaxSystem is null for Individual.
                var cp = new ElbeDor.Domain.Counterparty
                {
                    Type = newCpType,
                    Name = finalName,
                    TaxId = taxId,
                    TaxSystem = newCpTaxSystem,
                    HasVat = newCpHasVat,
                    Role = newCpRole,
                    Iban = normalizedIban,
                    CreatedAt = DateTime.UtcNow
                };

                if (newCpType != ElbeDor.Domain.Enums.CounterpartyType.LegalEntity)
                {
                    // The first word becomes LastName, the second FirstName and the rest is joined
                    // as Patronymic, so "Петренко Петро Петрович" fills all three. With one word,
                    // FirstName is empty and Patronymic null. If nothing is left (the name was
                    // only "ФОП"), LastName falls back to the trimmed name.
                    string[] fioParts = name.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    cp.Person = new ElbeDor.Domain.Person
                    {
                        TaxId = taxId,
                        LastName = fioParts.Length > 0 ? fioParts[0] : name,
                        FirstName = fioParts.Length > 1 ? fioParts[1] : string.Empty,
                        Patronymic = fioParts.Length > 2 ? string.Join(" ", fioParts.Skip(2)) : null
                    };
                }

                // Any exception from here on, including one from OnCounterpartySaved or OnClose,
                // is shown as an error toast. In that case the dialog stays open with the input
                // kept.
                await CounterpartyService.SaveAsync(cp);

                Toast.ShowSuccess($"Контрагента «{cp.Name}» успішно створено!", "Успішно");

                await OnCounterpartySaved.InvokeAsync(cp);
                // ForceCloseAsync is used because isLoading is still true here, and Close would
                // return without doing anything.
                await ForceCloseAsync();
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка збереження контрагента: {ex.Message}", "Помилка");
            }
            finally
            {
                // Runs after both success and failure, re-enabling the form and its buttons.
                isLoading = false;
                StateHasChanged();
            }
        }

        private async Task Close()
        {
            if (isLoading) return;
            await ForceCloseAsync();
        }

        /// <summary>
        /// Only raises OnClose without changing IsOpen, so the dialog stays visible until the
        /// parent passes IsOpen as false.
        /// </summary>
        private async Task ForceCloseAsync()
        {
            await OnClose.InvokeAsync();
        }
    }
}
