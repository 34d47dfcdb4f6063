using Microsoft.EntityFrameworkCore;
using ElbeDor.Domain;
using ElbeDor.Data;

namespace ElbeDor.Services.XmlTemplates;

/// <summary>
/// Сервіс підготовки даних для уніфікованої звітності.
/// </summary>
public class UnifiedReportDataService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TaxService _taxService;

    public UnifiedReportDataService(IDbContextFactory<AppDbContext> dbFactory, TaxService taxService)
    {
        _dbFactory = dbFactory;
        _taxService = taxService;
    }

    /// <summary>
    /// Counts employed calendar days in the month, both ends inclusive. For a hire on the 10th of a
    /// 30-day month with no dismissal, this gives 30 - 10 + 1 = 21.
    /// </summary>
    private static int CalculateDaysInEmployment(Employee emp, DateTime mStart, DateTime mEnd, int totalDaysInMonth)
    {
        if (!emp.HireDate.HasValue)
            return totalDaysInMonth; // fallback if hire date is unknown

        var daysEmpStart = emp.HireDate.Value > mStart ? emp.HireDate.Value : mStart;
        // A dismissal date counts only when a dismissal order exists; otherwise employment runs to
        // the month end.
        var daysEmpEnd = emp.HasDismissalOrder && emp.DismissalDate.HasValue && emp.DismissalDate.Value < mEnd ? emp.DismissalDate.Value : mEnd;

        if (daysEmpStart > daysEmpEnd)
        {
            return 0; // not employed this month
        }

        return (daysEmpEnd - daysEmpStart).Days + 1;
    }

    private static int CountDaysWithStatus(string? dailyStatuses, string targetStatus)
    {
        if (string.IsNullOrWhiteSpace(dailyStatuses))
            return 0;

        // Statuses are comma-separated, and matching trims spaces and ignores case, so " Л" and
        // "л" both match "Л".
        return dailyStatuses.Split(',').Count(s => s.Trim().Equals(targetStatus, StringComparison.OrdinalIgnoreCase));
    }

    private static int CountSickDaysInMonth(List<SickLeave> sickLeaves, int empId, DateTime mStart, DateTime mEnd)
    {
        int sickDays = 0;

        // Each leave is clipped to the month and counted inclusively. Overlapping leaves are each
        // counted, so the total can exceed the days in the month.
        foreach (var sl in sickLeaves.Where(s => s.EmployeeId == empId))
        {
            var start = sl.StartDate < mStart ? mStart : sl.StartDate;
            var end = sl.EndDate > mEnd ? mEnd : sl.EndDate;

            if (start <= end)
            {
                sickDays += (end - start).Days + 1;
            }
        }

        return sickDays;
    }
}
