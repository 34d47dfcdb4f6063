/*
 * Tax treatment of a Fop income item; NotTaxable = 0 is the default.
 */
namespace ElbeDor.Domain;

public enum FopIncomeTreatment
{
    NotTaxable = 0,
    DirectTaxableIncome = 1,
    AcquiringSettlement = 2,
    IncomeDeduction = 3
}
