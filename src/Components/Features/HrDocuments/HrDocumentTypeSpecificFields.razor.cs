/*
 * Blazor code-behind for a form section with fields that differ by document type: salary and
 * position changes, date periods with a vacation duration, and a dismissal reason. Every editable
 * value is a parameter paired with a matching Changed callback, the two-way binding pattern, so
 * the parent keeps the state and this component only reports edits. Each handler turns the raw
 * input value into the parameter's type and passes it to the parent; input that cannot be parsed
 * raises no callback.
 */
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.HrDocuments;

public partial class HrDocumentTypeSpecificFields : ComponentBase
{
    [Parameter] public ElbeDor.Domain.DocumentType Type { get; set; }
    [Parameter] public bool IsDisabled { get; set; }
    [Parameter] public bool IsEditing { get; set; }
    [Parameter] public bool IsDismissalReasonLocked { get; set; }

    // Salary & Transfer
    [Parameter] public decimal NewSalary { get; set; }
    [Parameter] public EventCallback<decimal> NewSalaryChanged { get; set; }
    [Parameter] public string NewPosition { get; set; } = "";
    [Parameter] public EventCallback<string> NewPositionChanged { get; set; }
    [Parameter] public string NewProfessionCode { get; set; } = "";
    [Parameter] public EventCallback<string> NewProfessionCodeChanged { get; set; }

    // Dates & Vacation
    [Parameter] public DateTime PeriodStartDate { get; set; }
    [Parameter] public EventCallback<DateTime> PeriodStartDateChanged { get; set; }
    [Parameter] public DateTime PeriodEndDate { get; set; }
    [Parameter] public EventCallback<DateTime> PeriodEndDateChanged { get; set; }
    /// <summary>
    /// If the parent binds no value, the vacation duration defaults to the yearly vacation day
    /// count.
    /// </summary>
    [Parameter] public int DurationDays { get; set; } = ElbeDor.Domain.TaxConstants.YearlyVacationDays;
    [Parameter] public EventCallback<int> DurationDaysChanged { get; set; }

    // Dismissal
    [Parameter] public string SelectedDismissalReasonId { get; set; } = "Art38";
    [Parameter] public EventCallback<string> SelectedDismissalReasonIdChanged { get; set; }

    // Vacation info
    [Parameter] public bool HasPendingVacation { get; set; }
    /// <summary>
    /// This text has no Changed callback, so it is shown but never edited here.
    /// </summary>
    [Parameter] public string PendingVacationInfo { get; set; } = "";

    private async Task OnSalaryChanged(ChangeEventArgs e)
    {
        // decimal.TryParse uses the current culture, and text that fails to parse raises no
        // callback, so the parent keeps its previous salary.
        if (decimal.TryParse(e.Value?.ToString(), out var val)) await NewSalaryChanged.InvokeAsync(val);
    }

    /// <summary>
    /// A null input value becomes an empty string, which matches the parameter's default.
    /// </summary>
    private async Task OnPositionChanged(ChangeEventArgs e) => await NewPositionChanged.InvokeAsync(e.Value?.ToString() ?? "");

    private async Task OnProfessionCodeChanged(ChangeEventArgs e) => await NewProfessionCodeChanged.InvokeAsync(e.Value?.ToString() ?? "");

    private async Task OnPeriodStartChanged(ChangeEventArgs e)
    {
        // An empty or invalid date raises no callback, so clearing the field does not reset the
        // parent's date.
        if (DateTime.TryParse(e.Value?.ToString(), out var date)) await PeriodStartDateChanged.InvokeAsync(date);
    }

    private async Task OnPeriodEndChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var date)) await PeriodEndDateChanged.InvokeAsync(date);
    }

    private async Task OnDurationChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var days)) await DurationDaysChanged.InvokeAsync(days);
    }

    /// <summary>
    /// A null value falls back to "Art38", the same value as the parameter's default.
    /// </summary>
    private async Task OnDismissalReasonChanged(ChangeEventArgs e) => await SelectedDismissalReasonIdChanged.InvokeAsync(e.Value?.ToString() ?? "Art38");
}
