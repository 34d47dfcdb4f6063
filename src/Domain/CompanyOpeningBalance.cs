/*
 * Holds a company's prior year-to-date income and tax paid, both 0 by default. TransitionDate
 * defaults to 1 January of the current year.
 */
namespace ElbeDor.Domain;

public class CompanyOpeningBalance
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public decimal PriorIncomeYearToDate { get; set; } = 0m;
    public decimal PriorTaxPaidYearToDate { get; set; } = 0m;
    public DateTime TransitionDate { get; set; } = new DateTime(DateTime.Today.Year, 1, 1);
}
