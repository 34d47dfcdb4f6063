/*
 * Renders a modal dialog, built by hand with RenderTreeBuilder inside AppModal, that turns one
 * bank payment into a category rule keyed either on a counterparty or on a keyword in the payment
 * purpose. When the parent switches IsOpen from false to true, OnParametersSetAsync fills the form
 * from the parameters: the initial category, a keyword suggested from the purpose text, the
 * counterparty name and tax id, and a default rule type. It loads the counterparty directory when
 * the payment has no counterparty name or tax id. BuildBody reads the private form fields on each
 * render, and its buttons and selects write back to them. SaveRule validates those fields, builds
 * a CategoryRule that holds only the fields of the chosen type, passes it to OnRuleSaved and then
 * raises OnClose; the component does not change IsOpen itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Helpers;

namespace ElbeDor.Components.Features.BankStatements;

/// <summary>
/// The UI is written as a plain class with a manual BuildRenderTree. Each sequence number passed to
/// the builder is a fixed literal so the renderer can diff frames across renders, and the numbers
/// must stay unique within each region when elements are added.
/// </summary>
public class BankQuickRuleModal : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CounterpartyService CounterpartyService { get; set; } = default!;

    /// <summary>
    /// Owned by the parent. The component reads it and asks to close only through OnClose, and a
    /// change from false to true triggers the state reset in OnParametersSetAsync.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string FullPurpose { get; set; } = string.Empty;
    [Parameter] public string CounterpartyName { get; set; } = string.Empty;
    [Parameter] public string CounterpartyTaxId { get; set; } = string.Empty;
    /// <summary>
    /// A positive value counts as a known counterparty when the default rule type is chosen. It is
    /// copied into a counterparty rule unless a directory entry replaces it.
    /// </summary>
    [Parameter] public int? CounterpartyId { get; set; }
    /// <summary>
    /// Copied into selectedCategoryId on each opening. A value of 0 leaves the placeholder option
    /// selected, and SaveRule rejects that.
    /// </summary>
    [Parameter] public int InitialCategoryId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<CategoryRule> OnRuleSaved { get; set; }
    [Parameter] public List<CashFlowCategory> Categories { get; set; } = new();

    /// <summary>
    /// Form state edited by the dialog. The body renders these fields, not the parameters, and
    /// SaveRule reads them.
    /// </summary>
    private CategoryRuleType ruleType = CategoryRuleType.ByCounterparty;
    private int selectedCategoryId;
    private string keyword = string.Empty;

    /// <summary>
    /// Trimmed copies of the payment's counterparty name and tax id. When both are blank, the body
    /// shows the directory select instead, and SaveRule takes the name and tax id from the chosen
    /// entry.
    /// </summary>
    private string currentCpName = string.Empty;
    private string currentCpTaxId = string.Empty;
    /// <summary>
    /// Id bound to the directory select. A value of 0 means the placeholder option, which SaveRule
    /// rejects for counterparty rules.
    /// </summary>
    private int selectedCpFromListId;
    /// <summary>
    /// An empty list also reads as not loaded, so an empty directory is requested again on the next
    /// opening that qualifies.
    /// </summary>
    private List<Counterparty> counterpartiesList = new();
    /// <summary>
    /// IsOpen as seen on the previous parameter set, used to detect the moment the dialog opens.
    /// </summary>
    private bool wasOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Створити правило авто-розпізнавання");
        builder.AddComponentParameter(3, "Icon", "bi-magic");
        builder.AddComponentParameter(4, "IconColorClass", "text-warning");
        builder.AddComponentParameter(5, "MaxWidth", "520px");
        // The header close from AppModal and the Cancel button both go to Close, which only
        // notifies the parent.
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, Close));
        // Body and footer are passed as RenderFragment delegates, so AppModal decides where they
        // render. The footer's sequence numbers start at 85, after the body's 8 to 84.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildBody);
        builder.AddAttribute(85, "FooterContent", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reads ruleType, the counterparty fields, keyword and selectedCategoryId on every render, so
    /// a change made by an event handler appears in the render that follows the event.
    /// </summary>
    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex flex-column gap-3");
        builder.AddMarkupContent(10,
            "<div class=\"p-2.5 px-3 rounded-3 border d-flex align-items-center gap-2\" style=\"background-color: var(--primary-subtle, rgba(66, 133, 244, 0.08)); border-color: rgba(66, 133, 244, 0.25) !important; color: var(--text-main); font-size: 0.82rem; line-height: 1.35;\">" +
            "<i class=\"bi bi-info-circle-fill text-primary flex-shrink-0 fs-6\"></i>\r\n                " +
            "<span>Оберіть умову розпізнавання: прив'язати статтю <strong>до контрагента</strong> або <strong>за ключовим словом</strong>.</span></div>\r\n\r\n            \r\n            ");

        builder.OpenElement(11, "div");
        builder.AddMarkupContent(12,
            "<label class=\"form-label mb-1.5 text-secondary small fw-bold text-uppercase\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">\r\n                    Умова правила:\r\n                </label>\r\n                ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "segmented-control w-100");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "segment-btn w-50 justify-content-center " + (ruleType == CategoryRuleType.ByCounterparty ? "active" : ""));
        // Switching the type only changes ruleType. The keyword and the counterparty choice are
        // kept, and SaveRule ignores the fields of the type not in use.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ruleType = CategoryRuleType.ByCounterparty));
        builder.AddMarkupContent(19, "<i class=\"bi bi-person-badge me-1.5\"></i>\r\n                        ");
        builder.AddMarkupContent(20, "<span>За контрагентом</span>");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n                    ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "segment-btn w-50 justify-content-center " + (ruleType == CategoryRuleType.ByKeyword ? "active" : ""));
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ruleType = CategoryRuleType.ByKeyword));
        builder.AddMarkupContent(26, "<i class=\"bi bi-key me-1.5\"></i>\r\n                        ");
        builder.AddMarkupContent(27, "<span>За словом</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (ruleType == CategoryRuleType.ByCounterparty)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "p-3 rounded-3 border");
            builder.AddAttribute(30, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

            // A name or a tax id is enough to show the payment's counterparty as read-only text.
            // The directory select appears only when both are blank.
            if (!string.IsNullOrWhiteSpace(currentCpName) || !string.IsNullOrWhiteSpace(currentCpTaxId))
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "d-flex align-items-center gap-2 mb-1");
                builder.AddMarkupContent(33, "<i class=\"bi bi-building text-primary me-1\"></i>\r\n                            ");
                builder.OpenElement(34, "strong");
                builder.AddAttribute(35, "class", "text-main small");
                builder.AddContent(36, currentCpName);
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(currentCpTaxId))
                {
                    builder.OpenElement(37, "div");
                    builder.AddAttribute(38, "class", "tax-id-code text-muted small mt-1");
                    builder.AddAttribute(39, "style", "font-size: 0.74rem;");
                    // An 8-character tax id gets the ЄДРПОУ label and any other length gets
                    // РНОКПП. For example, 12345678 is labelled ЄДРПОУ and a 10-digit id is
                    // labelled РНОКПП.
                    builder.AddContent(40, currentCpTaxId.Length == 8 ? "ЄДРПОУ" : "РНОКПП");
                    builder.AddContent(41, ": ");
                    builder.AddContent(42, currentCpTaxId);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(43, "<label class=\"form-label text-secondary small mb-1\">Оберіть контрагента з довідника:</label>\r\n                        ");
                builder.OpenElement(44, "select");
                builder.AddAttribute(45, "class", "form-select form-select-sm");
                builder.AddAttribute(46, "value", BindConverter.FormatValue(selectedCpFromListId));
                // CreateBinder converts the option's string value to int, so the placeholder maps
                // to 0 and each directory entry maps to its Id.
                builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedCpFromListId = value, selectedCpFromListId));
                builder.SetUpdatesAttributeName("value");

                builder.OpenElement(48, "option");
                builder.AddAttribute(49, "value", "0");
                builder.AddMarkupContent(50, "-- Оберіть контрагента --");
                builder.CloseElement();

                foreach (var cp in counterpartiesList)
                {
                    builder.OpenElement(51, "option");
                    builder.AddAttribute(52, "value", cp.Id);
                    builder.AddContent(53, cp.Name);
                    builder.AddContent(54, " (");
                    builder.AddContent(55, cp.TaxId);
                    builder.AddContent(56, ")");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.AddMarkupContent(57,
                "<div class=\"text-secondary small mt-2\" style=\"font-size: 0.76rem; line-height: 1.35;\">\r\n                        Всі майбутні платежі цього контрагента автоматично отримуватимуть обрану статтю.\r\n                    </div>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(58, "div");
            builder.AddMarkupContent(59,
                "<label class=\"form-label d-flex align-items-center gap-1.5 mb-1 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-key text-warning me-1\"></i>\r\n                        " +
                "<span>Ключове слово для пошуку <span class=\"text-danger\">*</span></span></label>\r\n                    ");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "type", "text");
            builder.AddAttribute(62, "class", "form-control font-monospace fw-semibold");
            builder.AddAttribute(63, "style", "height: 38px;");
            builder.AddAttribute(64, "placeholder", "напр. оренда, інтернет, комісія, паливо");
            builder.AddAttribute(65, "value", BindConverter.FormatValue(keyword));
            // Bound on change, not on input, so the keyword updates when the field is committed,
            // for example when it loses focus before the Save click.
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => keyword = value, keyword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                    ");
            builder.AddMarkupContent(68,
                "<div class=\"page-subtitle mt-1\" style=\"font-size: 0.74rem;\">\r\n                        Якщо призначення платежу міститиме це слово — стаття підставиться автоматично.\r\n                    </div>");
            builder.CloseElement();
        }

        builder.OpenElement(69, "div");
        builder.AddMarkupContent(70,
            "<label class=\"form-label d-flex align-items-center gap-1.5 mb-1 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-tag text-muted me-1\"></i>\r\n                    " +
            "<span>Призначати статтю <span class=\"text-danger\">*</span></span></label>\r\n                ");
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "class", "form-select fw-medium");
        builder.AddAttribute(73, "style", "height: 38px;");
        // The value 0 selects the placeholder option. InitialCategoryId sets this value on
        // opening.
        builder.AddAttribute(74, "value", BindConverter.FormatValue(selectedCategoryId));
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedCategoryId = value, selectedCategoryId));
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(76, "option");
        builder.AddAttribute(77, "value", "0");
        builder.AddMarkupContent(78, "-- Оберіть статтю --");
        builder.CloseElement();

        // Option values are category Ids, so choosing an option stores that Id in
        // selectedCategoryId.
        foreach (var category in Categories)
        {
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", category.Id);
            builder.AddContent(81, category.Name);
            builder.AddContent(82, " (");
            builder.AddContent(83, category.Type.ToCategoryTypeName());
            builder.AddContent(84, ")");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Save calls SaveRule, which can stop at a validation warning and leave the dialog open.
    /// </summary>
    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", "btn btn-secondary px-3.5");
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(90, "\r\n            Скасувати\r\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(91, "\r\n        ");
        builder.OpenElement(92, "button");
        builder.AddAttribute(93, "type", "button");
        builder.AddAttribute(94, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRule));
        builder.AddMarkupContent(96, "<i class=\"bi bi-check2-circle fs-6\"></i>\r\n            ");
        builder.AddMarkupContent(97, "<span>Зберегти та застосувати</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter set from the parent, but does work only when IsOpen changes from
    /// false to true.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // State is reset from parameters only when the dialog opens, so a parent re-render while
        // open keeps the edits the user has typed so far.
        bool opening = IsOpen && !wasOpen;
        // Updated before opening is acted on, so a closed state also records false and the next
        // opening resets the form again. For parameter sets with IsOpen true, true, false, true,
        // the reset runs on the first and fourth only.
        wasOpen = IsOpen;
        if (opening)
        {
            selectedCategoryId = InitialCategoryId;
            keyword = ExtractSuggestedKeyword(FullPurpose);

            // Null parameters become empty strings, so the blank checks below treat null and
            // whitespace alike.
            currentCpName = CounterpartyName?.Trim() ?? string.Empty;
            currentCpTaxId = CounterpartyTaxId?.Trim() ?? string.Empty;

            // A name, a tax id or a positive CounterpartyId makes the counterparty rule the
            // default. A payment with none of these opens on the keyword tab.
            bool hasValidCp = !string.IsNullOrWhiteSpace(currentCpName) ||
                              !string.IsNullOrWhiteSpace(currentCpTaxId) ||
                              (CounterpartyId.HasValue && CounterpartyId.Value > 0);

            ruleType = hasValidCp ? CategoryRuleType.ByCounterparty : CategoryRuleType.ByKeyword;

            // The directory is loaded only when the payment carries no counterparty name or tax id,
            // and only once per component instance. Later openings reuse the cached list, so directory
            // changes made after the first load do not appear here.
            if (string.IsNullOrWhiteSpace(currentCpName) && string.IsNullOrWhiteSpace(currentCpTaxId) && !counterpartiesList.Any())
            {
                var list = await CounterpartyService.GetAllAsync(false);
                // A null result is stored as an empty list, which the next opening treats as not
                // yet loaded.
                counterpartiesList = list ?? new();
            }
        }
    }

    /// <summary>
    /// Returns the first token that has at least four characters, is not a stop word (compared
    /// case-insensitively) and is not all digits. For "Оплата за інтернет згідно рах. №123" the
    /// tokens are Оплата, за, інтернет, згідно, рах and 123. Оплата is a stop word and за is too
    /// short, so інтернет is returned.
    /// </summary>
    private string ExtractSuggestedKeyword(string purpose)
    {
        if (string.IsNullOrWhiteSpace(purpose)) return string.Empty;

        var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "оплата", "за", "згідно", "рахунку", "рах", "договору", "дог", "від",
            "р.", "без", "пдв", "грн", "у", "т.ч.", "та", "по", "для", "на"
        };

        // RemoveEmptyEntries drops the empty strings between adjacent separators, such as a comma
        // followed by a space.
        var parts = purpose.Split(new[] { ' ', ',', '.', ';', '/', '\\', '№', ':', '"', '«', '»', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            var clean = p.Trim();
            // char.IsDigit is checked for each character, so 12345 is rejected but INV12345
            // passes.
            if (clean.Length >= 4 && !stopWords.Contains(clean) && !clean.All(char.IsDigit))
            {
                return clean;
            }
        }

        // The fallback skips the stop-word and digit checks. For "ПДВ 20" no token reaches four
        // characters, so ПДВ is returned even though it is a stop word. For "за 12" the result is
        // empty.
        return parts.FirstOrDefault(w => w.Length >= 3) ?? string.Empty;
    }

    /// <summary>
    /// Checks run in the order category, keyword, counterparty. Each failure shows a warning toast
    /// and returns without closing.
    /// </summary>
    private async Task SaveRule()
    {
        if (selectedCategoryId <= 0)
        {
            Toast.ShowWarning("Оберіть статтю, яка призначатиметься.", "Увага");
            return;
        }

        // A keyword is required only for keyword rules, and a keyword made only of whitespace
        // counts as missing.
        if (ruleType == CategoryRuleType.ByKeyword && string.IsNullOrWhiteSpace(keyword))
        {
            Toast.ShowWarning("Вкажіть ключове слово для пошуку.", "Увага");
            return;
        }

        // These start from the payment's values. They are replaced only for a counterparty rule
        // whose name and tax id are both blank and whose directory entry is found.
        int? resolvedCpId = CounterpartyId;
        string finalName = currentCpName;
        string finalTax = currentCpTaxId;

        // With no name or tax id, a directory choice is required even when CounterpartyId is set,
        // because the select is what the body shows in that case.
        if (ruleType == CategoryRuleType.ByCounterparty && string.IsNullOrWhiteSpace(finalName) && string.IsNullOrWhiteSpace(finalTax))
        {
            if (selectedCpFromListId <= 0)
            {
                Toast.ShowWarning("Оберіть контрагента для правила.", "Увага");
                return;
            }

            // If the chosen Id is not in the list, the values taken from the payment are kept.
            var selectedCp = counterpartiesList.FirstOrDefault(c => c.Id == selectedCpFromListId);
            if (selectedCp != null)
            {
                resolvedCpId = selectedCp.Id;
                finalName = selectedCp.Name;
                finalTax = selectedCp.TaxId;
            }
        }

        // Fields of the other rule type are cleared. A keyword rule gets null counterparty fields
        // and a counterparty rule gets an empty keyword, so values left on the unused tab are not
        // saved.
        var rule = new CategoryRule
        {
            RuleType = ruleType,
            CategoryId = selectedCategoryId,
            Keyword = ruleType == CategoryRuleType.ByKeyword ? keyword.Trim() : string.Empty,
            CounterpartyId = ruleType == CategoryRuleType.ByCounterparty ? resolvedCpId : null,
            CounterpartyTaxId = ruleType == CategoryRuleType.ByCounterparty ? finalTax : null,
            CounterpartyName = ruleType == CategoryRuleType.ByCounterparty ? finalName : null
        };

        // The parent receives the rule before the close request. Nothing in this component
        // persists the rule.
        await OnRuleSaved.InvokeAsync(rule);
        await Close();
    }

    /// <summary>
    /// Only raises OnClose. The dialog hides when the parent sets IsOpen to false.
    /// </summary>
    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }
}
