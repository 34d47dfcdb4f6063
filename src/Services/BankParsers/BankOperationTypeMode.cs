namespace ElbeDor.Services.BankParsers;
public enum BankOperationTypeMode
{
    /// <summary>
    /// Each mode tells how the operation-type column's values map to income and expense.
    /// </summary>
    Auto = 0,              // Автоматичне визначення
    ZeroExpenseOneIncome = 1, // 0 - Витрата, 1 - Надходження
    TextDebitCredit = 2,   // Текстові написи: Дебет / Кредит
    OneExpenseTwoIncome = 3, // 1 - Витрата, 2 - Надходження
    Custom = 4                 // Ручний вибір користувачем
}
