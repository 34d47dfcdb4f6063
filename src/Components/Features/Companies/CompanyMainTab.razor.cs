/*
 * A Blazor tab that edits a company's main details, with each text field exposed as a value
 * parameter paired with a Changed callback for two-way binding. Once parameters arrive, it makes
 * sure the Company has a Person object so code that reads Company.Person gets a non-null value.
 * Type changes and person search are handed to the parent through callbacks, and NotifyChanged
 * sends all seven current field values back up.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.Companies;

public partial class CompanyMainTab : ComponentBase
{
    [Parameter] public Company Company { get; set; } = new();
    [Parameter] public string CompLastName { get; set; } = "";
    [Parameter] public EventCallback<string> CompLastNameChanged { get; set; }
    [Parameter] public string CompFirstName { get; set; } = "";
    [Parameter] public EventCallback<string> CompFirstNameChanged { get; set; }
    [Parameter] public string CompPatronymic { get; set; } = "";
    [Parameter] public EventCallback<string> CompPatronymicChanged { get; set; }
    [Parameter] public string CompOrgName { get; set; } = "";
    [Parameter] public EventCallback<string> CompOrgNameChanged { get; set; }
    [Parameter] public string InputAddress { get; set; } = "";
    [Parameter] public EventCallback<string> InputAddressChanged { get; set; }
    [Parameter] public string InputPhone { get; set; } = "";
    [Parameter] public EventCallback<string> InputPhoneChanged { get; set; }
    [Parameter] public string InputEmail { get; set; } = "";
    [Parameter] public EventCallback<string> InputEmailChanged { get; set; }
    [Parameter] public EventCallback OnTypeChanged { get; set; }
    [Parameter] public EventCallback OnSearchPerson { get; set; }
    protected override void OnParametersSet()
    {
        // A parent can pass null despite the default instance, so the Person step is skipped
        // instead of throwing.
        if (Company != null)
        {
            // ??= creates a Person only when none exists, so an existing Person is kept on each
            // parameter update.
            Company.Person ??= new Person();
        }
    }

    private async Task OnCompanyTypeChanged()
    {
        // No argument is passed, so the parent has to read the new type itself.
        await OnTypeChanged.InvokeAsync();
    }

    private async Task NotifyChanged()
    {
        // Callbacks are awaited one at a time in this order, so the parent sees each update before
        // the next; an unassigned callback does nothing.
        await CompLastNameChanged.InvokeAsync(CompLastName);
        await CompFirstNameChanged.InvokeAsync(CompFirstName);
        await CompPatronymicChanged.InvokeAsync(CompPatronymic);
        await CompOrgNameChanged.InvokeAsync(CompOrgName);
        await InputAddressChanged.InvokeAsync(InputAddress);
        await InputPhoneChanged.InvokeAsync(InputPhone);
        await InputEmailChanged.InvokeAsync(InputEmail);
    }
}
