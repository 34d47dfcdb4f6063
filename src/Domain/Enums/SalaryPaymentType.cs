namespace ElbeDor.Domain.Enums;
public enum SalaryPaymentType
{
    /// <summary>
    /// BankCard is 0 and is therefore the default payment type.
    /// </summary>
    BankCard = 0, // На карту
    Cash = 1  // Готівкою
}
