/*
 * Renders two inputs, bank name and MFO, each with a suggestion menu filtered from AllBanks. Each
 * input handler cleans the typed text, reports it through the matching Changed callback, rebuilds
 * filteredBanks and sets openSource to the input that was typed in. RenderDropdown then draws a
 * menu under that input only. Focusing an input reruns its filter without reporting a change, and
 * blur closes the menu. A click on a suggestion, or a complete six-digit MFO that matches a bank,
 * goes through SelectAsync, which closes the menu before it notifies the parent.
 */
using System.Text.RegularExpressions;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Companies;

/// <summary>
/// Bank name and MFO inputs with a suggestion list from AllBanks, as in the counterparty bank
/// tab. Typing raises BankNameChanged/MfoChanged; picking a bank (or typing a known six-digit
/// MFO) raises OnBankSelected, and the parent sets both fields.
/// </summary>
public class BankAutocomplete : ComponentBase
{
    [Parameter] public List<BankDto> AllBanks { get; set; } = new();
    [Parameter] public string BankName { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> BankNameChanged { get; set; }
    [Parameter] public string Mfo { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> MfoChanged { get; set; }
    [Parameter] public EventCallback<BankDto> OnBankSelected { get; set; }

    /// <summary>
    /// Holds one shared list for both inputs, so typing in one replaces whatever the other input's
    /// menu showed.
    /// </summary>
    private List<BankDto> filteredBanks = new();
    /// <summary>"Name" or "Mfo": the input whose list is open; empty while closed.</summary>
    private string openSource = "";

    /// <summary>
    /// Sequence numbers are fixed literals per element so Blazor's diff can match frames across
    /// renders. Each dropdown sits in its own region, so its numbering, which restarts at 0, does
    /// not clash with the outer sequence.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-8 position-relative");
        builder.AddMarkupContent(4, "<label class=\"form-label fw-medium small mb-1\">Назва банку</label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "form-control");
        builder.AddAttribute(7, "value", BankName);
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnNameInput(e.Value?.ToString())));
        // On focus the list is recomputed from the current value with raise false, so the parent
        // gets no change event just for focusing.
        builder.AddAttribute(9, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnNameInput(BankName, false)));
        // Clearing openSource alone hides the menu; filteredBanks keeps its items until the next
        // input or selection.
        builder.AddAttribute(10, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => openSource = ""));
        builder.AddAttribute(11, "placeholder", "ПриватБанк, Монобанк...");
        builder.CloseElement();
        builder.OpenRegion(12);
        RenderDropdown(builder, "Name");
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-4 position-relative");
        builder.AddMarkupContent(15, "<label class=\"form-label fw-medium small mb-1\">МФО</label>");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "form-control font-monospace");
        builder.AddAttribute(18, "value", Mfo);
        builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnMfoInput(e.Value?.ToString())));
        builder.AddAttribute(20, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnMfoInput(Mfo, false)));
        builder.AddAttribute(21, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => openSource = ""));
        builder.AddAttribute(22, "placeholder", "305299");
        builder.AddAttribute(23, "inputmode", "numeric");
        // OnMfoInput also cuts the value to six digits itself and does not rely on this attribute.
        builder.AddAttribute(24, "maxlength", "6");
        builder.CloseElement();
        builder.OpenRegion(25);
        RenderDropdown(builder, "Mfo");
        builder.CloseRegion();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDropdown(RenderTreeBuilder builder, string source)
    {
        // Draws nothing when this input's menu is closed or has no matches. For example, a
        // one-character query leaves the list empty, so no menu appears.
        if (openSource != source || filteredBanks.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autocomplete-menu mt-1");
        builder.AddAttribute(2, "style", "max-height: 200px;");
        foreach (var bank in filteredBanks)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "autocomplete-item align-items-center");
            // Keeps focus in the input, so its onblur does not close the list before the click.
            builder.AddEventPreventDefaultAttribute(6, "onmousedown", true);
            // foreach gives each iteration its own bank variable, so every button's lambda selects
            // its own row.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(bank)));
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "fw-medium text-truncate me-2 text-start flex-grow-1");
            builder.AddAttribute(10, "style", "color: var(--text-main);");
            builder.AddContent(11, bank.Name);
            builder.CloseElement();
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "badge-custom-pill font-monospace flex-shrink-0");
            builder.AddContent(14, bank.Mfo);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task OnNameInput(string? value, bool raise = true)
    {
        // No digits in a bank name, as in the counterparty bank tab.
        var name = Regex.Replace(value ?? "", @"\d", "");
        // The parent receives the value with digits already stripped, so "Приват2" is reported as
        // "Приват" and the input shows the cleaned text after re-render.
        if (raise) await BankNameChanged.InvokeAsync(name);
        // The trimmed text is used only for searching; the value reported to the parent keeps its
        // spaces.
        var query = name.Trim();
        // Searching starts at two characters; at most 15 suggestions.
        filteredBanks = query.Length >= 2
            ? AllBanks.Where(b => b.Name != null && b.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(15).ToList()
            : new();
        openSource = "Name";
    }

    private async Task OnMfoInput(string? value, bool raise = true)
    {
        // Keeps digits only, and at most six of them: "30-52 99 1" becomes "3052991" and then
        // "305299".
        var mfo = Regex.Replace(value ?? "", @"\D", "");
        if (mfo.Length > 6) mfo = mfo.Substring(0, 6);
        if (raise) await MfoChanged.InvokeAsync(mfo);
        // The match is a prefix test on the code. Typing "30" lists up to 15 banks whose MFO
        // starts with 30; banks with a null Mfo are skipped.
        filteredBanks = mfo.Length >= 2 ? AllBanks.Where(b => b.Mfo != null && b.Mfo.StartsWith(mfo)).Take(15).ToList() : new();
        openSource = "Mfo";
        // A full code of a known bank is taken as a pick.
        var exact = mfo.Length == 6 && raise ? AllBanks.FirstOrDefault(b => b.Mfo == mfo) : null;
        // SelectAsync runs after MfoChanged, so the parent first gets the code and then the whole
        // bank. It also clears the list that was opened just above.
        if (exact != null) await SelectAsync(exact);
    }

    private async Task SelectAsync(BankDto bank)
    {
        // Closing the menu before notifying the parent means the render that follows
        // OnBankSelected shows no menu.
        openSource = "";
        filteredBanks = new();
        await OnBankSelected.InvokeAsync(bank);
    }
}
