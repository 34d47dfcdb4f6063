/*
 * Expense category for the general tax book; NotApplicable = 0 is the default.
 */
namespace ElbeDor.Domain.Enums;

public enum GeneralTaxExpenseCategory
{
    NotApplicable = 0,
    Materials = 1,
    Salary = 2,
    TaxesAndEsv = 3,
    Other = 4,
    Depreciation = 5
}
