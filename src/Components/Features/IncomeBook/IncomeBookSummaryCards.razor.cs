using Microsoft.AspNetCore.Components;
using ElbeDor.Domain;

namespace ElbeDor.Components.Features.IncomeBook;

/// <summary>
/// Компонент сітки карток відображення квартальних та річних підсумків Книги обліку доходів.
/// Відображає агреговані суми по кварталах та шкалу контролю вичерпання ліміту.
/// </summary>
public partial class IncomeBookSummaryCards : ComponentBase
{
    [Parameter]
    public IncomeBookSummary Summary { get; set; } = new IncomeBookSummary();

    [Parameter]
    public decimal LimitAmount { get; set; }

    [Parameter]
    public int Year { get; set; }

    [Parameter]
    public string TaxSystemTitle { get; set; } = "";

    /// <summary>
    /// Чи відстежується обов'язкова реєстрація платником ПДВ (ковзний поріг ст. 181.1 ПКУ).
    /// </summary>
    [Parameter]
    public bool IsVatTracking { get; set; }

    /// <summary>
    /// Сума доходу за ковзні 12 місяців.
    /// </summary>
    [Parameter]
    public decimal RollingIncome { get; set; }

    [Parameter]
    public DateTime? RollingStartDate { get; set; }

    [Parameter]
    public DateTime? RollingEndDate { get; set; }

    /// <summary>
    /// Чи підприємство вже є платником ПДВ.
    /// </summary>
    [Parameter]
    public bool IsAlreadyVatPayer { get; set; }

    /// <summary>
    /// VAT tracking compares the rolling twelve-month income, not the calendar-year total, against
    /// LimitAmount.
    /// </summary>
    private decimal TrackedIncome => IsVatTracking ? RollingIncome : Summary.YearTotal;

    /// <summary>
    /// Zero or negative LimitAmount gives 0% instead of dividing by zero; the markup hides the
    /// limit card in that case anyway. Example: 850 000 of 1 000 000 is 85%, shown as "warning".
    /// </summary>
    private decimal UsagePercent => LimitAmount > 0 ? (TrackedIncome / LimitAmount) * 100 : 0;
    /// <summary>
    /// Goes negative once income passes the limit; the markup then shows the excess via Math.Abs.
    /// </summary>
    private decimal RemainingAmount => LimitAmount - TrackedIncome;

    private string GetStatusColor()
    {
        // Checks run from highest to lowest so each percentage gets exactly one colour; keep these
        // thresholds in step with the badge checks in the markup.
        if (UsagePercent >= 90) return "var(--danger, #ea4335)";
        if (UsagePercent >= 80) return "var(--warning, #fbbc04)";
        if (UsagePercent >= 70) return "var(--info, #78d9ec)";
        return "var(--success, #81c995)";
    }
}
