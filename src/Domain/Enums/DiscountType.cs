namespace ElbeDor.Domain.Enums;
public enum DiscountType
{
    /// <summary>
    /// Starts at 1. A default-initialised 0 is not a valid discount type.
    /// </summary>
    Percentage = 1, // Відсоток
    FixedAmount = 2 // Фіксована сума
}
