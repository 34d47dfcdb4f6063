/*
 * Stores one month's computed payroll for one employee as plain values. These are the advance
 * block, the final gross-to-net breakdown with deductions and ESV, the day counts that were used,
 * and the rates and wage levels in force for that calculation. Nothing in the entity computes or
 * checks these amounts.
 */
namespace ElbeDor.Domain
{
    /// <summary>
    /// One employee's payroll for one month: the advance (first half) and the final settlement,
    /// with the rates that were applied.
    /// </summary>
    public class MonthlyPayroll
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int EmployeeId { get; set; }
        public Employee? Employee { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }

        public decimal AdvanceGross { get; set; }
        public decimal AdvancePdfo { get; set; }
        public decimal AdvanceVz { get; set; }
        public decimal AdvanceEsv { get; set; }
        public decimal AdvanceAmount { get; set; }
        /// <summary>
        /// The first-half worked and norm days belong to the advance; AppliedAdvancePercent keeps
        /// the percentage that was used for it.
        /// </summary>
        public int WorkedDaysFirstHalf { get; set; }
        public int NormDaysFirstHalf { get; set; }
        public decimal AppliedAdvancePercent { get; set; }

        /// <summary>
        /// WorkedDays and NormDays cover the whole month, unlike the first-half pair above.
        /// </summary>
        public int WorkedDays { get; set; }
        public int NormDays { get; set; }
        public decimal GrossSalary { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal SalaryForWorkedDays { get; set; }
        public decimal MinWageSupplement { get; set; }
        public decimal IndexationAmount { get; set; }
        public decimal VacationPay { get; set; }
        public decimal VacationCompensation { get; set; }
        public decimal SickPayEmployer { get; set; }
        public decimal SickPayPfu { get; set; }
        public decimal Pdfo { get; set; }
        public decimal Vz { get; set; }
        public decimal AlimonyAmount { get; set; }
        /// <summary>
        /// The rounding remainder carried into this month and the one carried out of it are stored
        /// as two separate amounts.
        /// </summary>
        public decimal RoundingRemainderIn { get; set; }
        public decimal RoundingRemainderOut { get; set; }
        public decimal NetSalary { get; set; }
        public decimal Esv { get; set; }
        public decimal EsvDiff { get; set; }
        /// <summary>
        /// Timesheet codes for each day of the month.
        /// </summary>
        public string? DailyStatuses { get; set; }

        /// <summary>
        /// The rates and wage levels are stored with the row, next to the amounts that were
        /// computed with them.
        /// </summary>
        public decimal AppliedPdfoRate { get; set; }
        public decimal AppliedVzRate { get; set; }
        public decimal AppliedEsvRate { get; set; }
        public decimal AppliedMinWage { get; set; }
        public decimal AppliedLivingWage { get; set; }
        public decimal AppliedIndexationPercent { get; set; }
    }
}
