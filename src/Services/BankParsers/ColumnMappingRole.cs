/*
 * Bank statement column roles, one per AppConstants.BankColumnRoles string; None is zero.
 */
namespace ElbeDor.Services.BankParsers;
public enum ColumnMappingRole
{
    None = 0,
    Date = 1,
    Amount = 2,
    IncomeAmount = 3,
    ExpenseAmount = 4,
    OperationType = 5,
    CounterpartyName = 6,
    CounterpartyTaxId = 7,
    CounterpartyIban = 8,
    Purpose = 9
}
