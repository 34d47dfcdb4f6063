/*
 * Groups the results of an income book calculation: single entries, per-month summaries, an
 * overall summary, the rolling twelve-month window with its VAT flags, and rows for the general
 * tax book layout. Only NetIncome and the row totals are computed here; every other value is
 * filled in by the code that builds these objects.
 */
using System.ComponentModel.DataAnnotations;
using ElbeDor.Domain;

namespace ElbeDor.Services;

public class IncomeBookResultDto
{
    public List<IncomeBookEntry> Entries { get; set; } = new();
    public List<MonthlyIncomeSummaryDto> MonthlySummaries { get; set; } = new();
    public IncomeBookSummary Summary { get; set; } = new();
    public decimal Rolling12MonthsIncome { get; set; }
    public DateTime Rolling12MonthsStart { get; set; }
    public DateTime Rolling12MonthsEnd { get; set; }
    public bool IsVatTrackingActive { get; set; }
    public bool IsAlreadyVatPayer { get; set; }
    public List<GeneralTaxBookRowDto> GeneralTaxRows { get; set; } = new();
}

public class MonthlyIncomeSummaryDto
{
    public int MonthNumber { get; set; }
    public string MonthName { get; set; } = "";
    public int QuarterNumber { get; set; }

    public decimal CashTotal { get; set; }
    public decimal BankTotal { get; set; }
    public decimal ReturnedTotal { get; set; }
    public decimal AdjustedIncome { get; set; }
    public decimal FreeGoodsTotal { get; set; }

    public decimal TotalAmount { get; set; }
    public decimal TotalExpenses { get; set; }
    /// <summary>
    /// Negative when a month's expenses exceed its total amount.
    /// </summary>
    public decimal NetIncome => TotalAmount - TotalExpenses;
}

public class GeneralTaxBookRowDto
{
    public DateTime Date { get; set; }
    public string DocumentDetails { get; set; } = "";

    public decimal GrossWithVat { get; set; }
    public decimal GrossNoVat { get; set; }
    public decimal ReturnedAmount { get; set; }
    /// <summary>
    /// The no-VAT gross amount wins when it is positive; otherwise the with-VAT amount is used,
    /// then returns are subtracted. For example, GrossWithVat 1200, GrossNoVat 1000 and
    /// ReturnedAmount 100 give 900.
    /// </summary>
    public decimal NetIncomeToDeclare => (GrossNoVat > 0 ? GrossNoVat : GrossWithVat) - ReturnedAmount;

    public decimal MaterialsWithVat { get; set; }
    public decimal MaterialsNoVat { get; set; }
    public decimal SalaryExpenses { get; set; }
    public decimal TaxAndEsvExpenses { get; set; }
    public decimal OtherWithVat { get; set; }
    public decimal OtherNoVat { get; set; }
    public decimal DepreciationExpenses { get; set; }

    /// <summary>
    /// Materials and other expenses follow the same rule as income: the no-VAT figure is used when
    /// positive, else the with-VAT one. Salary, tax and ESV, and depreciation are added as they
    /// stand.
    /// </summary>
    public decimal TotalExpense => (MaterialsNoVat > 0 ? MaterialsNoVat : MaterialsWithVat)
                                 + SalaryExpenses
                                 + TaxAndEsvExpenses
                                 + (OtherNoVat > 0 ? OtherNoVat : OtherWithVat)
                                 + DepreciationExpenses;

    /// <summary>
    /// Can go negative when total expenses exceed declared income.
    /// </summary>
    public decimal NetTaxableIncome => NetIncomeToDeclare - TotalExpense;
}
