/*
 * Defines a cash-flow category with a direction (Expense by default), a colour, a
 * FopIncomeTreatment and a general tax expense category. CompanyId is nullable, so a category need
 * not belong to a company.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    public class CashFlowCategory
    {
        public int Id { get; set; }
        public int? CompanyId { get; set; }
        public string Name { get; set; } = string.Empty; 
        public TransactionDirection Type { get; set; } = TransactionDirection.Expense;
        public bool IsSystem { get; set; } = false;
        public string ColorCode { get; set; } = "#6c757d";
        public FopIncomeTreatment TaxTreatment { get; set; }
        public ElbeDor.Domain.Enums.GeneralTaxExpenseCategory GeneralTaxCategory { get; set; } = ElbeDor.Domain.Enums.GeneralTaxExpenseCategory.NotApplicable;
    }
}
