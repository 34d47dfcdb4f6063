namespace ElbeDor.Domain.Enums;
public enum PrimaryDocStatus
{
    /// <summary>
    /// Keep in step with the AppConstants.DocumentStatus texts.
    /// </summary>
    Formed = 1,        // Сформовано
    PartiallyPaid = 2, // Частково оплачено
    Paid = 3,          // Оплачено
    Posted = 4,        // Проведено
    Cancelled = 5      // Скасовано
}
