namespace ElbeDor.Domain.Enums;
public enum DatePeriodPreset
{
    /// <summary>
    /// No explicit numbers, so reordering the members changes their values. CurrentYear is the 0
    /// default.
    /// </summary>
    CurrentYear,   // За поточний рік (типово)
    CurrentMonth,  // За поточний місяць
    Last30Days,    // Останні 30 днів
    Custom,        // Ручний вибір через календар
    AllTime        // За весь час
}
