/*
 * Computes an employee's monthly indexation percent and amount. Monthly inflation indexes are
 * multiplied from the month after the last raise (never before the reset date) through two months
 * before the calculation month. Each time the running product rounds to at least 1.03 it is folded
 * into a compound coefficient and restarted. The resulting percent applies to the lesser of base
 * salary and living wage, scaled by work rate and the worked/norm day share, and a scaled fixed
 * indexation amount is added.
 */
using ElbeDor.Domain;

namespace ElbeDor.Services.Payroll;

public class IndexationCalculationService
{
    private static readonly DateTime IndexationResetDate = new DateTime(2024, 1, 1);
    private const decimal Threshold = 1.03m;

    public (decimal coeff, decimal amount) Calculate(Employee emp, int calcYear, int calcMonth, int workedDays, int normDays, decimal livingWage, IReadOnlyList<InflationIndex> inflationIndexes)
    {
        // Non-positive days return zero for both parts, including the fixed amount, and avoid
        // dividing by zero.
        if (workedDays <= 0 || normDays <= 0) return (0, 0);
        var utilFactor = (decimal)workedDays / normDays;

        var lastIncDate = emp.SalaryLastIncreasedDate ?? emp.HireDate ?? IndexationResetDate;
        var resetDate = lastIncDate < IndexationResetDate ? IndexationResetDate : lastIncDate;

        decimal indPcnt = 0, indAmt = 0;

        if (calcYear > resetDate.Year || (calcYear == resetDate.Year && calcMonth > resetDate.Month))
        {
            var stepEnd = new DateTime(calcYear, calcMonth, 1).AddMonths(-2);
            var stepStart = new DateTime(resetDate.Year, resetDate.Month, 1).AddMonths(1);

            if (stepStart <= stepEnd)
            {
                decimal kAccum = 1.0m;
                decimal kCompound = 1.0m;

                for (var d = stepStart; d <= stepEnd; d = d.AddMonths(1))
                {
                    var found = inflationIndexes.FirstOrDefault(x => x.Year == d.Year && x.Month == d.Month);
                    // Index values are percents, so 101.2 becomes 1.012; a missing or non-positive
                    // month counts as 1.
                    var coeff = found != null && found.Value > 0 ? found.Value / 100.0m : 1.0m;
                    kAccum *= coeff;
                    var kAccumRounded = Math.Round(kAccum, 4, MidpointRounding.AwayFromZero);
                    if (kAccumRounded >= Threshold)
                    {
                        kCompound *= kAccumRounded;
                        kAccum = 1.0m;
                    }
                }

                // E.g. kCompound 1.0312 gives 3.12, rounded to 3.1; with min(salary, living wage)
                // 5000, rate 1 and full days, the amount is 155.
                indPcnt = Math.Round((kCompound - 1.0m) * 100m, 1, MidpointRounding.AwayFromZero);
                if (indPcnt > 0)
                {
                    indAmt = Math.Round(Math.Min(emp.BaseSalary, livingWage) * (indPcnt / 100m) * emp.WorkRate * utilFactor, 2);
                }
            }
        }

        decimal fixedIndAmt = 0;
        if (emp.FixedIndexationAmount > 0)
        {
            fixedIndAmt = Math.Round(emp.FixedIndexationAmount * emp.WorkRate * utilFactor, 2);
        }

        return (indPcnt, indAmt + fixedIndAmt);
    }
}
