using System;
using System.Linq;

namespace ElbeDor.Services.Helpers;

/// <summary>
/// Working-day norms for payroll and timesheets: Monday to Friday, as the timesheet marks
/// Saturday and Sunday as days off. Public holidays are not days off under martial law, so none
/// are subtracted.
/// </summary>
public static class WorkCalendarHelper
{
    public static int GetWorkingDaysInMonth(int year, int month)
        => CountWorkingDays(year, month, DateTime.DaysInMonth(year, month));

    /// <summary>
    /// Days 1–15, the period of the advance.
    /// </summary>
    public static int GetWorkingDaysFirstHalf(int year, int month)
        => CountWorkingDays(year, month, 15);

    private static int CountWorkingDays(int year, int month, int lastDay)
        => Enumerable.Range(1, lastDay)
            .Select(d => new DateTime(year, month, d).DayOfWeek)
            .Count(d => d != DayOfWeek.Saturday && d != DayOfWeek.Sunday);
}
