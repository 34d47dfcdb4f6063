/*
 * Builds a twelve-row yearly payroll summary each time parameters are set, summing the supplied
 * monthly records per month number so months without records still appear with zero totals. The
 * previous list is replaced, not updated.
 */
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDor.Components.Features.Payroll.Salary;

public partial class PayrollYearlyTab
{
    [Parameter] public int Year { get; set; }
    [Parameter] public int SelectedEmployeeId { get; set; }
    [Parameter] public List<MonthlyPayroll> Payrolls { get; set; } = new();

    private List<YearlyMonthSummary> monthlySummaries = new();

    private static readonly string[] MonthNames =
    {
        "Січень", "Лютий", "Березень", "Квітень", "Травень", "Червень",
        "Липень", "Серпень", "Вересень", "Жовтень", "Листопад", "Грудень"
    };

    public class YearlyMonthSummary
    {
        public int Month { get; set; }
        public string MonthName { get; set; } = "";
        /// <summary>
        /// Only quarter-closing months get a value: month 6 gives 2, month 5 gives null.
        /// </summary>
        public int? Quarter => (Month % 3 == 0) ? (Month / 3) : null;

        public decimal GrossSalary { get; set; }
        public decimal Pdfo { get; set; }
        public decimal Vz { get; set; }
        public decimal Esv { get; set; }
        public decimal AdvanceAmount { get; set; }
        public decimal NetSalary { get; set; }

        /// <summary>
        /// A month with only an advance and no gross salary still counts as having data.
        /// </summary>
        public bool HasData => GrossSalary > 0m || AdvanceAmount > 0m;
    }

    protected override void OnParametersSet()
    {
        monthlySummaries = Enumerable.Range(1, 12).Select(m =>
        {
            // Records whose month falls outside 1–12 match no row and are dropped. Each record's
            // Esv total below includes its EsvDiff.
            var monthRecords = Payrolls.Where(p => p.Month == m).ToList();
            return new YearlyMonthSummary
            {
                Month = m,
                MonthName = MonthNames[m - 1],
                GrossSalary = monthRecords.Sum(p => p.GrossSalary),
                Pdfo = monthRecords.Sum(p => p.Pdfo),
                Vz = monthRecords.Sum(p => p.Vz),
                Esv = monthRecords.Sum(p => p.Esv + p.EsvDiff),
                AdvanceAmount = monthRecords.Sum(p => p.AdvanceAmount),
                NetSalary = monthRecords.Sum(p => p.NetSalary)
            };
        }).ToList();
    }
}
