/*
 * Implements a Blazor tab, with a hand-built render tree, where a user enters a counterparty's
 * IBAN, bank name and bank MFO. The bank list is loaded once at initialization, and the name and
 * MFO inputs filter it in memory for an autocomplete menu. A recognized IBAN or a complete
 * six-digit MFO fills the other bank fields. The fields isBankDropdownOpen, activeSearchSource and
 * filteredBanks are shared by the input handlers and RenderBankDropdown, and decide whether a menu
 * shows and under which field. All edits are written straight into the Counterparty object passed
 * in as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Counterparties;

public class CounterpartyBankTab : ComponentBase
{
    [Inject] private BankService BankService { get; set; } = null!;
    /// <summary>
    /// The input handlers write straight into this object and raise no callback of their own.
    /// </summary>
    [Parameter] public Counterparty Counterparty { get; set; } = new();
    
    /// <summary>
    /// Empty until OnInitializedAsync finishes, so any search made before then finds nothing.
    /// </summary>
    private List<BankDto> allBanks = new();

    // Швидкі рішення для випадаючого списку банків (міні-UI компонент усередині вкладки)
    private List<BankDto> filteredBanks = new();
    private bool isBankDropdownOpen = false;
    /// <summary>
    /// Holds "Name" or "Mfo". Both inputs share one filteredBanks list, so this value picks which
    /// of the two dropdown slots actually renders it.
    /// </summary>
    private string activeSearchSource = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-1");

        // Заголовок вкладки та кнопка очищення
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.AddMarkupContent(4,
            "<div class=\"d-flex align-items-center gap-2\">" +
            "<i class=\"bi bi-credit-card-2-front text-primary fs-6\"></i> " +
            "<div><h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main);\">Основний банківський рахунок</h6> " +
            "<div class=\"page-subtitle\">Реквізити для автоматичної підстановки в рахунки, накладні та платежі</div></div></div>");
        // The clear button depends only on the IBAN. A bank name or MFO entered without an IBAN
        // does not show it.
        if (!string.IsNullOrWhiteSpace(Counterparty.Iban))
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "btn btn-sm btn-secondary d-flex align-items-center gap-1 text-danger");
            // Creating the callback with this as receiver makes the component re-render after the
            // handler runs.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearBankData));
            builder.AddAttribute(9, "title", "Очистити банківські реквізити");
            builder.AddMarkupContent(10, "<i class=\"bi bi-trash\"></i> <span>Очистити рахунок</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Картка з полями рахунку
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "p-3 rounded-3 border mb-3 position-relative");
        builder.AddAttribute(13, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row g-3");

        // IBAN
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-md-6");
        builder.AddMarkupContent(18, "<label class=\"form-label fw-medium small mb-1\">Номер рахунку IBAN</label> ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "form-control font-monospace");
        builder.AddAttribute(21, "value", Counterparty.Iban);
        builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnIbanInput));
        builder.AddAttribute(23, "placeholder", "UA213052990000026001234567890");
        builder.CloseElement();
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "d-flex justify-content-between mt-1");
        builder.AddMarkupContent(27, "<small class=\"text-muted\" style=\"font-size: 0.78rem;\">Формат: UA + 27 цифр</small> ");
        builder.OpenElement(28, "small");
        builder.AddAttribute(29, "class", "text-muted font-monospace");
        builder.AddAttribute(30, "style", "font-size: 0.78rem;");
        // Shows the current IBAN length against 29, the cap that OnIbanInput enforces.
        builder.AddContent(31, Counterparty.Iban?.Length ?? 0);
        builder.AddContent(32, "/29");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Назва банку
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "col-md-4 position-relative");
        builder.AddMarkupContent(35, "<label class=\"form-label fw-medium small mb-1\">Назва банку</label> ");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "class", "form-control");
        builder.AddAttribute(38, "value", Counterparty.BankName);
        builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBankNameInput));
        builder.AddAttribute(40, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => ShowBankDropdown("Name")));
        builder.AddAttribute(41, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HideBankDropdown));
        builder.AddAttribute(42, "placeholder", "ПриватБанк, Монобанк...");
        builder.CloseElement();
        // The region gives the dropdown its own sequence-number space. RenderBankDropdown can
        // therefore reuse numbers from 0 for both fields without clashing with the outer tree.
        builder.OpenRegion(43);
        RenderBankDropdown(builder, "Name");
        builder.CloseRegion();
        builder.CloseElement();

        // МФО банку
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "col-md-2 position-relative");
        builder.AddMarkupContent(46, "<label class=\"form-label fw-medium small mb-1\">МФО банку</label> ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "class", "form-control font-monospace");
        builder.AddAttribute(49, "value", Counterparty.BankMfo);
        builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBankMfoInput));
        builder.AddAttribute(51, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => ShowBankDropdown("Mfo")));
        builder.AddAttribute(52, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HideBankDropdown));
        builder.AddAttribute(53, "placeholder", "305299");
        builder.AddAttribute(54, "inputmode", "numeric");
        builder.AddAttribute(55, "maxlength", "6");
        builder.CloseElement();
        builder.OpenRegion(56);
        RenderBankDropdown(builder, "Mfo");
        builder.CloseRegion();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Підказка щодо стану рахунку
        if (!string.IsNullOrWhiteSpace(Counterparty.Iban) && Counterparty.Iban.Length == 29)
        {
            // Only blankness and the length of 29 are tested here. The content of the IBAN is not
            // checked.
            builder.AddMarkupContent(57,
                "<div class=\"p-3 rounded-3 border d-flex align-items-center gap-2\" style=\"background-color: var(--success-subtle); color: var(--success); border-color: transparent !important;\">" +
                "<i class=\"bi bi-check-circle-fill fs-5 flex-shrink-0\"></i> " +
                "<div class=\"small fw-medium\">Рахунок коректно заповнений. Він буде автоматично підставлятися у друковані форми документів та платіжні доручення.</div></div>");
        }
        else
        {
            builder.AddMarkupContent(58,
                "<div class=\"p-3 rounded-3 border d-flex align-items-center gap-2\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\">" +
                "<i class=\"bi bi-info-circle text-secondary fs-5 flex-shrink-0\"></i> " +
                "<div class=\"text-secondary small\">Рахунок контрагента є необов'язковим при створенні, але потрібен для виставлення безготівкових рахунків і проведення банківських виписок.</div></div>");
        }

        builder.CloseElement();
    }

    private void RenderBankDropdown(RenderTreeBuilder builder, string source)
    {
        // Nothing renders if the menu is closed, if it belongs to the other field, or if it has no
        // matches.
        if (!isBankDropdownOpen || activeSearchSource != source || !filteredBanks.Any())
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autocomplete-menu mt-1");
        builder.AddAttribute(2, "style", "max-height: 200px;");
        foreach (var bank in filteredBanks)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "autocomplete-item align-items-center");
            // Preventing the default mousedown keeps focus in the input. Without it the blur would
            // run HideBankDropdown and re-render before the click, and the clicked button would be
            // gone before SelectBank could run.
            builder.AddEventPreventDefaultAttribute(6, "onmousedown", true);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBank(bank)));
            // The two layouts differ only in order: the name field lists the name first with an
            // MFO badge, and the MFO field lists the MFO badge first.
            if (source == "Name")
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "fw-medium text-truncate me-2 text-start flex-grow-1");
                builder.AddAttribute(10, "style", "color: var(--text-main);");
                builder.AddContent(11, bank.Name);
                builder.CloseElement();
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "badge-custom-pill font-monospace flex-shrink-0");
                builder.AddContent(14, "МФО: ");
                builder.AddContent(15, bank.Mfo);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "badge-custom-pill font-monospace me-2 flex-shrink-0");
                builder.AddContent(18, bank.Mfo);
                builder.CloseElement();
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "fw-medium text-truncate text-start flex-grow-1");
                builder.AddAttribute(21, "style", "color: var(--text-main);");
                builder.AddContent(22, bank.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Loaded once per component instance. Later filtering never calls the service again.
        allBanks = await BankService.GetBanksAsync();
    }

    /// <summary>
    /// Обробка введення IBAN. Автоматично зчитує МФО з рядка та шукає відповідний банк.
    /// </summary>
    private async Task OnIbanInput(ChangeEventArgs e)
    {
        var raw = e.Value?.ToString() ?? "";
        // Whitespace is removed and letters are upper-cased, so "ua21 3052 99…" becomes "UA213052
        // 99…" with no gaps, ready for the length cap.
        var iban = Regex.Replace(raw, @"\s+", "").ToUpper();
        
        // Обмежуємо до стандартних 29 символів
        if (iban.Length > 29) iban = iban.Substring(0, 29);
        Counterparty.Iban = iban;

        // Якщо це український рахунок і він достатньої довжини — витягуємо та шукаємо МФО
        if (iban.StartsWith("UA") && iban.Length >= 10)
        {
            // Because this awaits, the re-render that follows the event comes after the bank
            // fields are filled.
            var matchedBank = await BankService.FindBankByIbanAsync(iban);
            if (matchedBank != null)
            {
                Counterparty.BankName = matchedBank.Name;
                Counterparty.BankMfo = matchedBank.Mfo;
            }
        }
    }

    private void OnBankNameInput(ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? "";
        // Every digit is removed, so typing "Банк1" stores "Банк".
        val = Regex.Replace(val, @"[\d]", ""); // Забороняємо цифри в назві банку
        
        Counterparty.BankName = val;
        activeSearchSource = "Name";

        // The search needs at least two characters after trimming. It is a case-insensitive
        // substring match capped at 15 results, and the menu opens only if something matched.
        var query = val.Trim();
        if (query.Length >= 2)
        {
            filteredBanks = allBanks
                .Where(b => b.Name != null && b.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(15)
                .ToList();
            isBankDropdownOpen = filteredBanks.Any();
        }
        else
        {
            filteredBanks.Clear();
            isBankDropdownOpen = false;
        }
    }

    private void OnBankMfoInput(ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? "";
        // Non-digits are removed before the cap, so "30a5299x1" becomes "3052991" and then
        // "305299".
        val = Regex.Replace(val, @"[^\d]", ""); // Тільки цифри
        if (val.Length > 6) val = val.Substring(0, 6);
        
        Counterparty.BankMfo = val;
        activeSearchSource = "Mfo";

        if (val.Length >= 2)
        {
            // This is an ordinal prefix match: "30" lists up to 15 banks whose MFO starts with
            // "30".
            filteredBanks = allBanks
                .Where(b => b.Mfo != null && b.Mfo.StartsWith(val))
                .Take(15)
                .ToList();
            isBankDropdownOpen = filteredBanks.Any();

            // With a full six digits, an exact MFO match fills the bank name and closes the menu.
            // If nothing matches, the prefix list stays open.
            if (val.Length == 6)
            {
                var exactBank = allBanks.FirstOrDefault(b => b.Mfo == val);
                if (exactBank != null)
                {
                    Counterparty.BankName = exactBank.Name;
                    isBankDropdownOpen = false;
                    filteredBanks.Clear();
                }
            }
        }
        else
        {
            filteredBanks.Clear();
            isBankDropdownOpen = false;
        }
    }

    /// <summary>
    /// Picking a bank from either menu sets both name and MFO, then closes and empties the shared
    /// list.
    /// </summary>
    private void SelectBank(BankDto bank)
    {
        Counterparty.BankName = bank.Name;
        Counterparty.BankMfo = bank.Mfo;
        isBankDropdownOpen = false;
        filteredBanks.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// On focus, the stored value is fed back through the matching input handler, which rebuilds
    /// the list for this field. For an empty field only the source is switched.
    /// </summary>
    private void ShowBankDropdown(string source)
    {
        activeSearchSource = source;
        if (source == "Name" && !string.IsNullOrWhiteSpace(Counterparty.BankName))
        {
            // Running the handler again also repeats its cleanup, so the stored name loses any
            // digits and the MFO is trimmed to digits and six characters.
            OnBankNameInput(new ChangeEventArgs { Value = Counterparty.BankName });
        }
        else if (source == "Mfo" && !string.IsNullOrWhiteSpace(Counterparty.BankMfo))
        {
            OnBankMfoInput(new ChangeEventArgs { Value = Counterparty.BankMfo });
        }
    }

    /// <summary>
    /// Only the open flag is reset. filteredBanks keeps its matches until the next input or focus
    /// rebuilds them.
    /// </summary>
    private void HideBankDropdown()
    {
        isBankDropdownOpen = false;
    }

    /// <summary>
    /// Вкладені швидкі дії: Очистити рахунок контрагента.
    /// </summary>
    private void ClearBankData()
    {
        // All three fields are set to empty strings rather than null. That hides the clear button
        // and makes the IBAN counter read 0.
        Counterparty.Iban = string.Empty;
        Counterparty.BankName = string.Empty;
        Counterparty.BankMfo = string.Empty;
        filteredBanks.Clear();
        isBankDropdownOpen = false;
    }
}
