/*
 * Shows a modal form for quickly creating a counterparty from bank-statement data: the parent
 * supplies a suggested name, a tax ID and an IBAN. OnParametersSet seeds the form once each time
 * IsOpen turns true. It guesses the counterparty type from the tax ID length and splits a leading
 * legal-form abbreviation off the suggested name. BuildRenderTree passes AppModal a body and a
 * footer that are built from the private fields, and the inputs write back into those fields
 * through change binders. SaveCounterparty rebuilds a full name from type, prefix and name, sends
 * it to CounterpartyService, notifies the parent and closes, while isLoading blocks re-entry and
 * closing during the call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.BankStatements
{
    public class BankQuickCounterpartyModal : ComponentBase
    {
        [Inject]
        private ToastService Toast { get; set; } = null!;

        [Inject]
        private CounterpartyService CounterpartyService { get; set; } = null!;

        [Parameter]
        public bool IsOpen { get; set; }

        [Parameter]
        public EventCallback OnClose { get; set; }

        [Parameter]
        public EventCallback<Counterparty> OnCounterpartySaved { get; set; }

        /// <summary>
        /// Raw name from the statement; it is read only at the moment the modal opens, so later
        /// changes while open do not touch the form.
        /// </summary>
        [Parameter]
        public string InitialName { get; set; } = "";

        /// <summary>
        /// Shown read-only and passed unchanged to the service; a length of exactly 8 picks the
        /// legal-entity default type and the company-code label.
        /// </summary>
        [Parameter]
        public string TaxId { get; set; } = "";

        [Parameter]
        public string Iban { get; set; } = "";

        /// <summary>
        /// True only while SaveCounterparty is running; it disables every input and both buttons
        /// and turns Close into a no-op.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Holds IsOpen from the previous parameter set so OnParametersSet can tell the moment of
        /// opening apart from later re-renders.
        /// </summary>
        private bool wasOpen;
        private string newCpName = "";
        /// <summary>
        /// Holds a PrefixOptions value, or the sentinel "OTHER", which means customLegalPrefix is
        /// used instead.
        /// </summary>
        private string selectedLegalPrefix = "ТОВ";
        private string customLegalPrefix = "";
        private CounterpartyType newCpType = CounterpartyType.LegalEntity;

        /// <summary>
        /// Used only to recognize a leading abbreviation in InitialName when the modal opens; the
        /// dropdown's choices come from PrefixOptions.
        /// </summary>
        private static readonly string[] StandardPrefixes = { "ТОВ", "ПП", "АТ", "ПрАТ", "ПАТ", "ФГ", "ГО", "БО", "БФ", "КП", "КНП" };

        /// <summary>
        /// Value is what lands in selectedLegalPrefix and later in the saved name; Text is only
        /// displayed, so "БО" is saved even though the option reads "БО / БФ".
        /// </summary>
        private static readonly (string Value, string Text)[] PrefixOptions =
        {
            ("ТОВ", "ТОВ"),
            ("ПП", "ПП"),
            ("АТ", "АТ"),
            ("ПрАТ", "ПрАТ"),
            ("ФГ", "ФГ"),
            ("ГО", "ГО"),
            ("БО", "БО / БФ"),
            ("КП", "КП"),
            ("КНП", "КНП"),
            ("OTHER", "Інше...")
        };

        private const string SectionLabelStyle = "font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "Title", "Швидке створення контрагента");
            builder.AddComponentParameter(3, "Icon", "bi-person-plus-fill");
            builder.AddComponentParameter(4, "IconColorClass", "text-primary");
            builder.AddComponentParameter(5, "MaxWidth", "500px");
            // The modal's own close request is routed through Close, so it is ignored while a save
            // is in progress.
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, Close));
            // Body and footer are passed as method-group fragments, so they are rebuilt from the
            // current field values on every render.
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildBody);
            builder.AddComponentParameter(8, "FooterContent", (RenderFragment)BuildFooter);
            builder.CloseComponent();
        }

        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column");
            builder.AddAttribute(2, "style", "gap: 12px;");

            // Counterparty kind selector
            builder.OpenElement(3, "div");
            builder.AddMarkupContent(4,
                "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"" + SectionLabelStyle + "\">" +
                "<i class=\"bi bi-diagram-3 text-muted\"></i> <span>Тип контрагента</span></label>");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "class", "form-select fw-medium");
            builder.AddAttribute(7, "disabled", isLoading);
            builder.AddAttribute(8, "style", "height: 38px;");
            // The enum is formatted to its name, the binder parses the chosen option back into
            // CounterpartyType, and SetUpdatesAttributeName tells the renderer that the browser
            // changes "value" itself.
            builder.AddAttribute(9, "value", BindConverter.FormatValue(newCpType));
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<CounterpartyType>(this, value => newCpType = value, newCpType));
            builder.SetUpdatesAttributeName("value");

            builder.OpenElement(11, "option");
            // Option values are enum values, which render as the same names that FormatValue
            // produced above, so the current type stays selected.
            builder.AddAttribute(12, "value", CounterpartyType.LegalEntity);
            builder.AddContent(13, "🏢 Юридична особа (ТОВ, ПП, АТ, ГО, КП...)");
            builder.CloseElement();

            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", CounterpartyType.Fop);
            builder.AddContent(16, "👤 ФОП (Фізична особа-підприємець)");
            builder.CloseElement();

            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", CounterpartyType.Individual);
            builder.AddContent(19, "🧍 Звичайна фізична особа");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Changing the type re-renders this branch; both branches bind the same newCpName
            // field, so the typed name survives a type switch.
            if (newCpType == CounterpartyType.LegalEntity)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "row g-2");

                // Legal form
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "col-4");
                builder.AddMarkupContent(24,
                    "<label class=\"form-label mb-1 text-secondary small fw-semibold\" style=\"font-size: 0.74rem; text-transform: uppercase;\">Форма</label>");
                builder.OpenElement(25, "select");
                builder.AddAttribute(26, "class", "form-select fw-medium");
                builder.AddAttribute(27, "style", "height: 38px;");
                builder.AddAttribute(28, "disabled", isLoading);
                builder.AddAttribute(29, "value", BindConverter.FormatValue(selectedLegalPrefix));
                builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedLegalPrefix = value, selectedLegalPrefix));
                builder.SetUpdatesAttributeName("value");

                // The region gives the loop its own sequence-number scope, so reusing 0 to 2 for
                // each option does not clash with the surrounding numbers.
                builder.OpenRegion(31);
                foreach (var (value, text) in PrefixOptions)
                {
                    builder.OpenElement(0, "option");
                    builder.AddAttribute(1, "value", value);
                    builder.AddContent(2, text);
                    builder.CloseElement();
                }
                builder.CloseRegion();

                builder.CloseElement();
                builder.CloseElement();

                // Legal name
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "col-8");
                builder.AddMarkupContent(34,
                    "<label class=\"form-label mb-1 text-secondary small fw-semibold\" style=\"font-size: 0.74rem; text-transform: uppercase;\">" +
                    "Найменування <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(35, "input");
                builder.AddAttribute(36, "type", "text");
                builder.AddAttribute(37, "class", "form-control");
                builder.AddAttribute(38, "style", "height: 38px;");
                builder.AddAttribute(39, "placeholder", "напр. Райффайзен Банк");
                builder.AddAttribute(40, "disabled", isLoading);
                builder.AddAttribute(41, "value", BindConverter.FormatValue(newCpName));
                builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => newCpName = value, newCpName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // The custom abbreviation input appears only for "OTHER"; its text stays in
                // customLegalPrefix when hidden, but saving ignores it unless "OTHER" is selected.
                if (selectedLegalPrefix == "OTHER")
                {
                    builder.OpenElement(43, "div");
                    builder.AddMarkupContent(44,
                        "<label class=\"form-label mb-1 text-secondary small\" style=\"font-size: 0.74rem;\">Власна абревіатура форми:</label>");
                    builder.OpenElement(45, "input");
                    builder.AddAttribute(46, "type", "text");
                    builder.AddAttribute(47, "class", "form-control form-control-sm text-uppercase font-monospace");
                    builder.AddAttribute(48, "style", "height: 34px;");
                    builder.AddAttribute(49, "placeholder", "напр. ДП, ОСББ");
                    builder.AddAttribute(50, "disabled", isLoading);
                    builder.AddAttribute(51, "value", BindConverter.FormatValue(customLegalPrefix));
                    builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => customLegalPrefix = value, customLegalPrefix));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(53, "div");
                builder.AddMarkupContent(54,
                    "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"" + SectionLabelStyle + "\">" +
                    "<i class=\"bi bi-tag text-muted\"></i> <span>ПІБ підприємця / особи <span class=\"text-danger\">*</span></span></label>");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "type", "text");
                builder.AddAttribute(57, "class", "form-control");
                builder.AddAttribute(58, "style", "height: 38px;");
                builder.AddAttribute(59, "placeholder", "напр. Шевченко Тарас Григорович");
                builder.AddAttribute(60, "disabled", isLoading);
                builder.AddAttribute(61, "value", BindConverter.FormatValue(newCpName));
                builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, value => newCpName = value, newCpName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Tax identifier taken from the statement
            builder.OpenElement(63, "div");
            builder.OpenElement(64, "label");
            builder.AddAttribute(65, "class", "form-label d-flex align-items-center gap-1 mb-1.5 text-secondary");
            builder.AddAttribute(66, "style", SectionLabelStyle);
            builder.AddMarkupContent(67, "<i class=\"bi bi-fingerprint text-muted\"></i> ");
            builder.OpenElement(68, "span");
            // Any tax ID whose length is not 8, including an empty one, gets the personal
            // tax-number label.
            builder.AddContent(69, TaxId.Length == 8 ? "Код ЄДРПОУ (8 цифр)" : "РНОКПП / ІПН (10 цифр)");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "type", "text");
            builder.AddAttribute(72, "class", "form-control font-monospace tax-id-code");
            builder.AddAttribute(73, "style", "height: 38px;");
            // Plain attributes with no binder: the field mirrors the TaxId parameter and the user
            // cannot edit it.
            builder.AddAttribute(74, "value", TaxId);
            builder.AddAttribute(75, "readonly");
            builder.CloseElement();
            builder.AddMarkupContent(76,
                "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.74rem;\">Ідентифікаційний код автоматично отримано з банківської виписки</div>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildFooter(RenderTreeBuilder builder)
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
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCounterparty));
            builder.AddAttribute(10, "disabled", isLoading);
            // While saving, the button shows a spinner instead of the check icon and is disabled,
            // which prevents a second submit.
            if (isLoading)
            {
                builder.AddMarkupContent(11, "<div class=\"spinner-border spinner-border-sm\" role=\"status\"></div>");
                builder.AddMarkupContent(12, "<span>Збереження...</span>");
            }
            else
            {
                builder.AddMarkupContent(13, "<i class=\"bi bi-check2\"></i>");
                builder.AddMarkupContent(14, "<span>Зберегти контрагента</span>");
            }
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // True only on a false-to-true transition; when the parent re-renders while the modal
            // is already open, IsOpen and wasOpen are both true, so user edits are not
            // overwritten.
            bool opening = IsOpen && !wasOpen;
            wasOpen = IsOpen;
            if (opening)
            {
                // A null InitialName becomes empty. The type then defaults to legal entity for an
                // 8-character trimmed tax ID and to individual otherwise, so FOP is never chosen
                // automatically.
                string cleanRaw = (InitialName?.Trim() ?? "");
                
                // Clean and setup defaults based on searched strings/tokens
                newCpType = !string.IsNullOrEmpty(TaxId) && TaxId.Trim().Length == 8 ? CounterpartyType.LegalEntity : CounterpartyType.Individual;
                selectedLegalPrefix = "ТОВ";
                customLegalPrefix = "";

                // Only a non-blank legal-entity name is parsed for a prefix; a blank one leaves
                // newCpName unchanged from before.
                if (newCpType == CounterpartyType.LegalEntity && !string.IsNullOrWhiteSpace(cleanRaw))
                {
                    // Standardize common long strings first
                    cleanRaw = cleanRaw
                        .Replace("АКЦІОНЕРНЕ ТОВАРИСТВО", "АТ", StringComparison.OrdinalIgnoreCase)
                        .Replace("ТОВАРИСТВО З ОБМЕЖЕНОЮ ВІДПОВІДАЛЬНІСТЮ", "ТОВ", StringComparison.OrdinalIgnoreCase)
                        .Replace("ПРИВАТНЕ ПІДПРИЄМСТВО", "ПП", StringComparison.OrdinalIgnoreCase)
                        .Replace("ГРОМАДСЬКА ОРГАНІЗАЦІЯ", "ГО", StringComparison.OrdinalIgnoreCase);

                    // Example: "товариство з обмеженою відповідальністю «Альфа»" first becomes
                    // "ТОВ «Альфа»", then matches "ТОВ" followed by a space, and the name becomes
                    // "Альфа". A prefix must be followed by a space or a quote, so "ТОВАРИСТВО..."
                    // left unreplaced does not match "ТОВ".
                    string? matchedPrefix = StandardPrefixes.FirstOrDefault(p => 
                        cleanRaw.StartsWith(p + " ", StringComparison.OrdinalIgnoreCase) || 
                        cleanRaw.StartsWith(p + "\"", StringComparison.OrdinalIgnoreCase) ||
                        cleanRaw.StartsWith(p + "«", StringComparison.OrdinalIgnoreCase));

                    if (matchedPrefix != null)
                    {
                        // The remainder after the prefix length is stripped of spaces and both
                        // quote styles, so the user sees the bare name while the prefix goes to
                        // the dropdown.
                        selectedLegalPrefix = matchedPrefix.ToUpper();
                        newCpName = cleanRaw.Substring(matchedPrefix.Length).Trim(' ', '"', '«', '»');
                    }
                    else
                    {
                        // With no recognized prefix, the dropdown keeps the default reset above
                        // and the whole cleaned string becomes the name.
                        newCpName = cleanRaw.Trim(' ', '"', '«', '»');
                    }
                }
                else
                {
                    // For FOP or individuals, strip any residual FOP tokens
                    newCpName = cleanRaw.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
                }
            }
        }

        private async Task Close()
        {
            // Cancel, and the modal's own close request, do nothing while a save is pending.
            if (isLoading) return;
            await ForceCloseAsync();
        }

        /// <summary>
        /// Skips the isLoading guard because SaveCounterparty must close the modal while isLoading
        /// is still true, since the finally block runs afterwards.
        /// </summary>
        private async Task ForceCloseAsync()
        {
            await OnClose.InvokeAsync();
        }

        private async Task SaveCounterparty()
        {
            if (isLoading) return;

            // Validation happens before isLoading is set, so a warning leaves the form fully
            // enabled.
            if (string.IsNullOrWhiteSpace(newCpName))
            {
                Toast.ShowWarning("Назва контрагента обов'язкова для заповнення.", "Увага");
                return;
            }

            // The render is forced so the spinner and disabled controls show before the service
            // call is awaited.
            isLoading = true;
            StateHasChanged();

            try
            {
                string formattedFullName;
                
                if (newCpType == CounterpartyType.LegalEntity)
                {
                    string cleanLegalName = newCpName.Trim(' ', '"', '«', '»');
                    // The custom abbreviation applies only for "OTHER"; if it is blank, the name
                    // is saved without any prefix or quotes.
                    string prefix = selectedLegalPrefix == "OTHER" ? customLegalPrefix.Trim() : selectedLegalPrefix.Trim();
                    
                    if (!string.IsNullOrWhiteSpace(prefix))
                    {
                        // Example: prefix "ТОВ" with name «Альфа» is saved as ТОВ "Альфа", because
                        // guillemets and quotes were trimmed from the name first.
                        formattedFullName = $"{prefix} \"{cleanLegalName}\"";
                    }
                    else
                    {
                        formattedFullName = cleanLegalName;
                    }
                }
                else
                {
                    // Any "ФОП" token is removed first and added back only for the FOP type, so
                    // "ФОП Петренко" saved as FOP stays "ФОП Петренко" rather than gaining a
                    // second token.
                    string indivName = newCpName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
                    formattedFullName = newCpType == CounterpartyType.Fop ? $"ФОП {indivName}" : indivName;
                }

                // TaxId and Iban come straight from the parameters; only the name and type reflect
                // the user's edits.
                var counterparty = await CounterpartyService.GetOrCreateQuickCounterpartyAsync(
                    formattedFullName, TaxId, Iban, newCpType);

                Toast.ShowSuccess($"Контрагента «{counterparty.Name}» успішно збережено!", "Успішно");
                
                // The parent receives the saved counterparty before the close callback, so it can
                // use the counterparty while the modal is still open.
                await OnCounterpartySaved.InvokeAsync(counterparty);
                await ForceCloseAsync();
            }
            catch (Exception ex)
            {
                // On failure, the modal stays open with the entered values so the user can retry.
                Toast.ShowError($"Помилка збереження контрагента: {ex.Message}", "Помилка");
            }
            finally
            {
                // Runs after both success and failure, re-enabling the controls and clearing the
                // spinner.
                isLoading = false;
                StateHasChanged();
            }
        }
    }
}
