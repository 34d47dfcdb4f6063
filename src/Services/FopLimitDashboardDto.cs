/*
 * Carries one entrepreneur's income and limit for a dashboard row, and works out every display
 * value from those two numbers when it is read. Remaining, percent used, badge class, risk text
 * and colour therefore stay consistent whenever TotalIncome or Limit changes.
 */
using System.ComponentModel.DataAnnotations;
using ElbeDor.Domain;

namespace ElbeDor.Services;

public class FopLimitDashboardDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public decimal TotalIncome { get; set; }
    public decimal Limit { get; set; }
    /// <summary>
    /// Floors at zero, so income above the limit shows nothing remaining rather than a negative
    /// amount.
    /// </summary>
    public decimal Remaining => Math.Max(0, Limit - TotalIncome);
    /// <summary>
    /// Rounded to one decimal and zero when Limit is zero or negative, which avoids dividing by
    /// zero. For example, 85,000 of 100,000 gives 85.0, which lands in the 80 band below.
    /// </summary>
    public decimal PercentUsed => Limit > 0 ? Math.Round((TotalIncome / Limit) * 100, 1) : 0;
    public DateTime? LastOperationDate { get; set; }
    public bool IsVatTracking { get; set; }
    public DateTime? RollingPeriodStart { get; set; }
    public DateTime? RollingPeriodEnd { get; set; }

    /// <summary>
    /// True when there is no operation date or the last one is 31 or more whole days before today;
    /// time of day is dropped from both dates.
    /// </summary>
    public bool IsOperationStale => LastOperationDate.HasValue
        ? (DateTime.Today - LastOperationDate.Value.Date).TotalDays > 30
        : true;

    /// <summary>
    /// Bands are checked top-down and there is no separate 100 case here, so an exceeded limit
    /// shares the 90 band's class.
    /// </summary>
    public string RiskBadgeClass => PercentUsed switch
    {
        >= 90 => "badge-pill-danger",
        >= 80 => "badge-pill-warning",
        >= 70 => "badge-pill-info",
        _ => "badge-pill-success"
    };

    public string RiskText => PercentUsed switch
    {
        >= 100 => "Перевищено",
        >= 90 => "Критично",
        >= 80 => "Увага",
        >= 70 => "Попередження",
        _ => "У межах норми"
    };

    public string StatusColor => PercentUsed switch
    {
        >= 90 => "var(--danger, #ea4335)",
        >= 80 => "var(--warning, #fbbc04)",
        >= 70 => "var(--info, #78d9ec)",
        _ => "var(--success, #81c995)"
    };
}
