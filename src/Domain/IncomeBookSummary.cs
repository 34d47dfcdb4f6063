/*
 * Holds the income and expense totals for each quarter and derives the half-year, nine-month and
 * year figures from them. None of these derived figures is stored; each is recomputed from the
 * four quarterly values on every read.
 */
namespace ElbeDor.Domain
{
    public class IncomeBookSummary
    {

        public decimal Q1Total { get; set; }
        public decimal Q2Total { get; set; }
        public decimal Q3Total { get; set; }
        public decimal Q4Total { get; set; }
        /// <summary>
        /// The cumulative totals are prefix sums of the quarters. For example, quarters of 10, 20,
        /// 30 and 40 give 30 for the half-year, 60 for nine months and 100 for the year.
        /// </summary>
        public decimal YearTotal => Q1Total + Q2Total + Q3Total + Q4Total;
        public decimal HalfYearTotal => Q1Total + Q2Total;
        public decimal NineMonthsTotal => Q1Total + Q2Total + Q3Total;


        public decimal Q1Expenses { get; set; }
        public decimal Q2Expenses { get; set; }
        public decimal Q3Expenses { get; set; }
        public decimal Q4Expenses { get; set; }
        public decimal YearExpenses => Q1Expenses + Q2Expenses + Q3Expenses + Q4Expenses;
        public decimal HalfYearExpenses => Q1Expenses + Q2Expenses;
        public decimal NineMonthsExpenses => Q1Expenses + Q2Expenses + Q3Expenses;


        public decimal Q1NetIncome => Q1Total - Q1Expenses;
        public decimal Q2NetIncome => Q2Total - Q2Expenses;
        public decimal Q3NetIncome => Q3Total - Q3Expenses;
        public decimal Q4NetIncome => Q4Total - Q4Expenses;
        /// <summary>
        /// The year's net income equals the sum of the four quarterly net incomes, because it is
        /// computed as the year's income minus the year's expenses.
        /// </summary>
        public decimal YearNetIncome => YearTotal - YearExpenses;
        public decimal HalfYearNetIncome => HalfYearTotal - HalfYearExpenses;
        public decimal NineMonthsNetIncome => NineMonthsTotal - NineMonthsExpenses;
    }
}
