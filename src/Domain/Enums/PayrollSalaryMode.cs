namespace ElbeDor.Domain.Enums;
public enum PayrollSalaryMode
{
    /// <summary>
    /// Advance is 0, so an unset mode means the advance payment.
    /// </summary>
    Advance = 0, // Аванс
    Payroll = 1, // Основна виплата
    Yearly = 2 // Річні нарахування
}
