/*
 * Code-behind holding the values a parent Blazor component passes in: a year, an expenses flag and
 * a list of monthly summaries.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.IncomeBook;

public partial class IncomeBookMonthlyTable : ComponentBase
{
    [Parameter] public int Year { get; set; }
    [Parameter] public bool ShowExpenses { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null until a parent supplies one.
    /// </summary>
    [Parameter] public List<MonthlyIncomeSummaryDto> Summaries { get; set; } = new();
}
