/*
 * Holds one day of the income book: the amounts received by bank and in cash, returns and three
 * expense kinds, with derived totals computed on each read.
 */
namespace ElbeDor.Domain
{

    public class IncomeBookEntry
    {

        public DateTime Date { get; set; }
        public decimal BankAmount { get; set; } = 0.00M;
        public decimal CashAmount { get; set; } = 0.00M;
        public decimal TotalDayAmount => BankAmount + CashAmount;
        public decimal ReturnedAmount { get; set; } = 0.00M;
        public decimal GoodsExpenseAmount { get; set; } = 0.00M;
        public decimal SalaryExpenseAmount { get; set; } = 0.00M;
        public decimal OtherExpenseAmount { get; set; } = 0.00M;
        public decimal TotalExpenseAmount => GoodsExpenseAmount + SalaryExpenseAmount + OtherExpenseAmount;
        /// <summary>
        /// Net income subtracts both returns and all expenses from the day's takings. For example,
        /// 1000 by bank plus 500 in cash, minus 100 returned and minus 300 in expenses, gives 1100.
        /// The result can be negative.
        /// </summary>
        public decimal NetIncomeAmount => TotalDayAmount - ReturnedAmount - TotalExpenseAmount;
    }
}
