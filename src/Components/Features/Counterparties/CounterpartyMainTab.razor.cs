/*
 * Backs the main tab of a counterparty form, whose text fields are two-way bound parameters owned
 * by the parent. Each input handler stores the new text in its own parameter and then raises the
 * matching Changed callback, so the parent's bound value follows the edit. The type selector
 * instead writes into the shared Counterparty object and then notifies the parent. Computed
 * properties derive a flag, a label and a placeholder from that type each time they are read.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Components.Features.Counterparties;

public partial class CounterpartyMainTab : ComponentBase
{
    /// <summary>
    /// HandleTypeChange changes this instance in place, so the parent sees the new type through its
    /// own reference; the new() default only avoids null when nothing is passed.
    /// </summary>
    [Parameter] public Counterparty Counterparty { get; set; } = new();
    
    [Parameter] public string CompLastName { get; set; } = "";
    [Parameter] public EventCallback<string> CompLastNameChanged { get; set; }

    [Parameter] public string CompFirstName { get; set; } = "";
    [Parameter] public EventCallback<string> CompFirstNameChanged { get; set; }

    [Parameter] public string CompPatronymic { get; set; } = "";
    [Parameter] public EventCallback<string> CompPatronymicChanged { get; set; }

    [Parameter] public string CompOrgName { get; set; } = "";
    [Parameter] public EventCallback<string> CompOrgNameChanged { get; set; }

    /// <summary>
    /// OnLegalPrefixSelect falls back to this same value when the selected value is null.
    /// </summary>
    [Parameter] public string SelectedLegalPrefix { get; set; } = "ТОВ";
    [Parameter] public EventCallback<string> SelectedLegalPrefixChanged { get; set; }

    [Parameter] public string CustomLegalPrefix { get; set; } = "";
    [Parameter] public EventCallback<string> CustomLegalPrefixChanged { get; set; }

    [Parameter] public string InputAddress { get; set; } = "";
    [Parameter] public EventCallback<string> InputAddressChanged { get; set; }

    [Parameter] public string InputPhone { get; set; } = "";
    [Parameter] public EventCallback<string> InputPhoneChanged { get; set; }

    [Parameter] public string InputEmail { get; set; } = "";
    [Parameter] public EventCallback<string> InputEmailChanged { get; set; }

    /// <summary>
    /// Carries no value, so the parent must read the new type from Counterparty.
    /// </summary>
    [Parameter] public EventCallback OnTypeChanged { get; set; }
    [Parameter] public EventCallback OnSearchPerson { get; set; }

    /// <summary>
    /// With a null Counterparty, ?. makes both comparisons false.
    /// </summary>
    private bool IsFopOrPhys => Counterparty?.Type == CounterpartyType.Fop || Counterparty?.Type == CounterpartyType.Individual;
    /// <summary>
    /// Only LegalEntity gets the 8-digit label; every other type, or a null Counterparty, gets the
    /// 10-digit one.
    /// </summary>
    private string TaxIdLabel => Counterparty?.Type == CounterpartyType.LegalEntity ? "Код ЄДРПОУ (8 цифр)" : "РНОКПП / ІПН (10 цифр)";
    private string TaxIdPlaceholder => Counterparty?.Type == CounterpartyType.LegalEntity ? "12345678" : "1234567890";

    private async Task HandleTypeChange(ChangeEventArgs e)
    {
        // A value that does not parse leaves the type unchanged and raises no callback.
        if (Enum.TryParse<CounterpartyType>(e.Value?.ToString(), out var parsed))
        {
            // The type is set before the callback so the parent's handler already sees it.
            Counterparty.Type = parsed;
            await OnTypeChanged.InvokeAsync();
        }
    }

    private async Task OnLegalPrefixSelect(ChangeEventArgs e)
    {
        SelectedLegalPrefix = e.Value?.ToString() ?? "ТОВ";
        await SelectedLegalPrefixChanged.InvokeAsync(SelectedLegalPrefix);
    }

    private async Task OnCustomPrefixInput(ChangeEventArgs e)
    {
        CustomLegalPrefix = e.Value?.ToString() ?? "";
        await CustomLegalPrefixChanged.InvokeAsync(CustomLegalPrefix);
    }

    /// <summary>
    /// Each of these handlers turns null into an empty string before storing the value and
    /// notifying the parent.
    /// </summary>
    private async Task OnLastNameInput(ChangeEventArgs e) { CompLastName = e.Value?.ToString() ?? ""; await CompLastNameChanged.InvokeAsync(CompLastName); }
    private async Task OnFirstNameInput(ChangeEventArgs e) { CompFirstName = e.Value?.ToString() ?? ""; await CompFirstNameChanged.InvokeAsync(CompFirstName); }
    private async Task OnPatronymicInput(ChangeEventArgs e) { CompPatronymic = e.Value?.ToString() ?? ""; await CompPatronymicChanged.InvokeAsync(CompPatronymic); }
    private async Task OnOrgNameInput(ChangeEventArgs e) { CompOrgName = e.Value?.ToString() ?? ""; await CompOrgNameChanged.InvokeAsync(CompOrgName); }
    private async Task OnAddressInput(ChangeEventArgs e) { InputAddress = e.Value?.ToString() ?? ""; await InputAddressChanged.InvokeAsync(InputAddress); }
    private async Task OnPhoneInput(ChangeEventArgs e) { InputPhone = e.Value?.ToString() ?? ""; await InputPhoneChanged.InvokeAsync(InputPhone); }
    private async Task OnEmailInput(ChangeEventArgs e) { InputEmail = e.Value?.ToString() ?? ""; await InputEmailChanged.InvokeAsync(InputEmail); }
}
