/*
 * Computes one month's alimony deduction. It returns zero when the employee has no alimony, net
 * pay is not positive, or the alimony period misses the month; otherwise it takes a fixed amount
 * or a percentage of net pay, capped by both 70% of net pay and what is left after the advance.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.Payroll;

public class AlimonyCalculationService
{
    public decimal Calculate(Employee emp, decimal netAfterTaxes, decimal advanceNet, DateTime monthStart, DateTime monthEnd)
    {
        if (!emp.HasAlimony || netAfterTaxes <= 0) return 0;

        var active = (!emp.AlimonyStartDate.HasValue || emp.AlimonyStartDate.Value.Date <= monthEnd)
                     && (!emp.AlimonyEndDate.HasValue || emp.AlimonyEndDate.Value.Date >= monthStart);
        if (!active) return 0;

        // 70% от положенной к выдаче суммы (без налогов)
        var cap = Math.Round(netAfterTaxes * 0.70m, 2, MidpointRounding.AwayFromZero);
        var available = Math.Max(0, netAfterTaxes - advanceNet);

        var limit = Math.Min(cap, available);

        if (emp.AlimonyType == AlimonyCalculationType.FixedAmount)
            return Math.Min(emp.AlimonyFixedAmount, limit);

        // A zero or negative percent falls back to 25%; e.g. net 10000 with advance 4000 gives
        // 2500, under a limit of min(7000, 6000).
        var percent = emp.AlimonyPercent > 0 ? emp.AlimonyPercent : 25m;
        var calc = Math.Round(netAfterTaxes * (percent / 100m), 2, MidpointRounding.AwayFromZero);
        return Math.Min(calc, limit);
    }
}
