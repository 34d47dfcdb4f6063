namespace ElbeDor.Domain.Enums;

public enum IncomeBookViewMode
{
    /// <summary>
    /// 0, the default, shows the monthly summary.
    /// </summary>
    Monthly = 0, // Зведення (помісячно)
    Daily = 1  // Книга обліку доходів (поденно)
}
