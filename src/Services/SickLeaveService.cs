/*
 * Calculates, lists, saves and deletes sick-leave records for a company's employees.
 * CalculateSickLeaveAmountsAsync fills the day counts and money amounts on a record in memory. It
 * uses IsMaternity to choose the day split and CalculateAverageDailySalaryAsync for the daily
 * base. That method averages earlier payroll or salary-history income per counted day and passes
 * the result through ApplyDailyCaps. Nothing is persisted until SaveSickLeaveAsync is called with
 * the record, and each database method opens and disposes its own context from the factory.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services
{
    public class SickLeaveService
    {
        /// <summary>
        /// Divisor that turns a monthly amount into a daily one, used by the minimum-wage caps and
        /// by the fallback daily rate.
        /// </summary>
        private static readonly decimal AverageMonthDays = 30.44m;
        /// <summary>
        /// Multiplied by the minimum wage, this gives the monthly ceiling that ApplyDailyCaps turns
        /// into a daily maximum.
        /// </summary>
        private static readonly decimal MaxEsvBaseMultiplier = 15m;
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        /// <summary>
        /// Supplies the minimum wage for a given year and month, which both the caps and the
        /// short-seniority limit depend on.
        /// </summary>
        private readonly TaxService _taxService;

        public SickLeaveService(IDbContextFactory<AppDbContext> dbFactory, TaxService taxService)
        {
            _dbFactory = dbFactory;
            _taxService = taxService;
        }

        /// <summary>
        /// Returns false for null, and true when the description holds any of the three stems in
        /// any letter case. After CalculateSickLeaveAmountsAsync a non-maternity record always has
        /// at least one employer day. So the fallback matches records already calculated as
        /// maternity, and recalculating one keeps it maternity even if the keywords are removed
        /// from its description.
        /// </summary>
        public static bool IsMaternity(SickLeave s)
        {
            if (s == null) return false;

            // Перевіряємо опис на ознаки декрету (вагітність та пологи)
            if (!string.IsNullOrWhiteSpace(s.Description))
            {
                if (s.Description.Contains("вагітн", StringComparison.OrdinalIgnoreCase) ||
                    s.Description.Contains("полог", StringComparison.OrdinalIgnoreCase) ||
                    s.Description.Contains("декрет", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Резервний критерій: 100% дні ПФУ без днів роботодавця при загальній тривалості (характерно для декретної відпустки)
            return s.EmployerDays == 0 && s.PfuDays > 0 && s.TotalDays > 0;
        }

        /// <summary>
        /// Returns all of the company's sick leaves, newest start first, with the employee and its
        /// person loaded. The list is untracked, so edits to it must go back through
        /// SaveSickLeaveAsync.
        /// </summary>
        public async Task<List<SickLeave>> GetSickLeavesAsync(int companyId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.SickLeaves
                .AsNoTracking()
                .Include(s => s.Employee)
                .ThenInclude(e => e.Person)
                .Where(s => s.CompanyId == companyId)
                .OrderByDescending(s => s.StartDate)
                .ToListAsync();
        }

        /// <summary>
        /// Only mutates the passed record; callers persist it afterwards with SaveSickLeaveAsync.
        /// </summary>
        public async Task CalculateSickLeaveAmountsAsync(SickLeave sickLeave)
        {
            // An end date before the start is collapsed to a one-day leave rather than rejected.
            if (sickLeave.EndDate < sickLeave.StartDate)
            {
                sickLeave.EndDate = sickLeave.StartDate;
            }

            // Both ends are counted, so a start on the 3rd and an end on the 9th gives 6 + 1 = 7
            // days.
            sickLeave.TotalDays = ((int)(sickLeave.EndDate.Date - sickLeave.StartDate.Date).TotalDays) + 1;

            bool isMaternity = IsMaternity(sickLeave);

            if (isMaternity)
            {
                // Maternity puts every day on the fund side and forces the seniority percentage to
                // 100, overwriting any entered value.
                sickLeave.EmployerDays = 0;
                sickLeave.PfuDays = sickLeave.TotalDays;
                sickLeave.SeniorityPercent = 100m;
            }
            else
            {
                // The employer covers at most the first five days and the fund takes the rest, so
                // 7 days split into 5 and 2, and 3 days into 3 and 0.
                sickLeave.EmployerDays = Math.Min(sickLeave.TotalDays, 5);
                sickLeave.PfuDays = Math.Max(0, sickLeave.TotalDays - 5);
            }

            // Without an employee there is no salary base, so the else branch zeroes the amounts
            // but keeps the day counts.
            if (sickLeave.EmployeeId > 0)
            {
                var dailySalary = await CalculateAverageDailySalaryAsync(sickLeave.EmployeeId, sickLeave.StartDate, sickLeave.HasSeniorityLessThan6Months);
                // Scales the base by the seniority percentage, so a base of 800.00 at 60 percent
                // gives 480.00.
                var actualDailySalary = Math.Round(dailySalary * (sickLeave.SeniorityPercent / 100m), 2, MidpointRounding.AwayFromZero);

                if (sickLeave.HasSeniorityLessThan6Months)
                {
                    // This limit is applied after the percentage and against the rounded minimum
                    // daily wage, in addition to the one inside ApplyDailyCaps.
                    var minWage = _taxService.GetMinWage(sickLeave.StartDate.Year, sickLeave.StartDate.Month);
                    var minDailyWage = Math.Round(minWage / AverageMonthDays, 2, MidpointRounding.AwayFromZero);
                    actualDailySalary = Math.Min(actualDailySalary, minDailyWage);
                }

                sickLeave.AverageDailySalary = actualDailySalary;

                // За вагітність/пологи (декрет) роботодавець не сплачує нічого.
                sickLeave.EmployerAmount = isMaternity ? 0.00m : Math.Round(actualDailySalary * sickLeave.EmployerDays, 2, MidpointRounding.AwayFromZero);
                // Each part is rounded on its own and the total is their sum, so the total matches
                // the parts to the cent.
                sickLeave.PfuAmount = Math.Round(actualDailySalary * sickLeave.PfuDays, 2, MidpointRounding.AwayFromZero);
                sickLeave.TotalAmount = sickLeave.EmployerAmount + sickLeave.PfuAmount;
            }
            else
            {
                sickLeave.AverageDailySalary = 0m;
                sickLeave.EmployerAmount = 0m;
                sickLeave.PfuAmount = 0m;
                sickLeave.TotalAmount = 0m;
            }
        }

        /// <summary>
        /// Returns 0 for years outside 1990–2100, for an unknown employee, or for a base salary of
        /// zero or less. Every other path ends in ApplyDailyCaps.
        /// </summary>
        public async Task<decimal> CalculateAverageDailySalaryAsync(int employeeId, DateTime sickStartDate, bool hasSeniorityLessThan6MonthsInYear = false)
        {
            if (sickStartDate.Year < 1990 || sickStartDate.Year > 2100)
                return 0m;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var emp = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId);
            if (emp == null || emp.BaseSalary <= 0) return 0m;

            decimal minWage = _taxService.GetMinWage(sickStartDate.Year, sickStartDate.Month);
            // The monthly salary is scaled by the work rate, with a non-positive rate treated as
            // 1; only the fallback paths use it.
            decimal fullMonthlyGross = emp.BaseSalary * (emp.WorkRate > 0 ? emp.WorkRate : 1.0m);

            // Період розрахунку: до 12 календарних місяців, що передують місяцю хвороби
            DateTime hireDate = emp.HireDate ?? sickStartDate;
            var currentMonthStart = new DateTime(sickStartDate.Year, sickStartDate.Month, 1);
            var fallbackStart = currentMonthStart.AddMonths(-12);
            // A hire after the 1st leaves that month out, so the period starts on the 1st of the
            // next month. The start is then clamped to at most 12 months back, so a March sick
            // leave with an older hire covers the previous March through the end of February.
            var startPeriod = hireDate.Day != 1 ? new DateTime(hireDate.Year, hireDate.Month, 1).AddMonths(1) : hireDate;
            if (startPeriod < fallbackStart)
                startPeriod = fallbackStart;

            var endPeriod = currentMonthStart.AddDays(-1);
            // A missing hire date, or a hire in the sick month or after the 1st of the month
            // before, leaves no full month, so the rate comes from the monthly salary.
            if (startPeriod > endPeriod)
            {
                decimal daily = fullMonthlyGross / AverageMonthDays; // резервний аргумент: формально повна денна ставка
                return ApplyDailyCaps(daily, minWage, hasSeniorityLessThan6MonthsInYear);
            }

            // Year and month are compared as a pair because the period can span a year boundary.
            var payrolls = await db.MonthlyPayrolls
                .AsNoTracking()
                .Where(p => p.EmployeeId == employeeId &&
                           (p.Year > startPeriod.Year || (p.Year == startPeriod.Year && p.Month >= startPeriod.Month)) &&
                           (p.Year < endPeriod.Year || (p.Year == endPeriod.Year && p.Month <= endPeriod.Month)))
                .ToListAsync();

            // Історія зарплат використовується для місяців без проведених нарахувань
            var salaryHistories = await db.EmployeeSalaryHistories
                .AsNoTracking()
                .Where(h => h.EmployeeId == employeeId &&
                           (h.Year > startPeriod.Year || (h.Year == startPeriod.Year && h.Month >= startPeriod.Month)) &&
                           (h.Year < endPeriod.Year || (h.Year == endPeriod.Year && h.Month <= endPeriod.Month)))
                .ToListAsync();

            decimal totalCalculatedIncome = 0m;
            int totalWorkedDaysInFullPeriod = 0;

            // Walks the period month by month: a positive payroll gross uses payroll, otherwise
            // salary history, and a month with neither adds no income or days.
            var iter = startPeriod;
            while (iter <= endPeriod)
            {
                int curY = iter.Year;
                int curM = iter.Month;
                int daysInMonth = DateTime.DaysInMonth(curY, curM);

                var p = payrolls.FirstOrDefault(p => p.Year == curY && p.Month == curM);
                if (p != null && p.GrossSalary > 0)
                {
                    // GrossSalary only decides whether the month counts; the income taken is the
                    // sum of these four components.
                    var periodSum = p.SalaryForWorkedDays + p.MinWageSupplement + p.IndexationAmount + p.VacationPay;
                    totalCalculatedIncome += periodSum;

                    int excludedDays = 0;
                    // Counts comma-separated statuses equal to a listed code after trimming and
                    // upper-casing, so a 30-day month with 4 such entries counts 26 days.
                    if (!string.IsNullOrWhiteSpace(p.DailyStatuses))
                    {
                        // Statuses excluded from the calculation period: ТН, ВП, НА, ДБ, ІН, ПП, НЗ, or 0
                        var statuses = p.DailyStatuses.Split(',');
                        excludedDays = statuses.Count(s =>
                        {
                            var sUpper = s.Trim().ToUpperInvariant();
                            return sUpper == "ТН" || sUpper == "ВП" || sUpper == "НА" || sUpper == "ДБ" || sUpper == "ІН" || sUpper == "ПП" || sUpper == "НЗ" || sUpper == "0";
                        });
                    }
                    else
                    {
                        // Without statuses, earlier sick leaves and non-cancelled annual vacations
                        // are clipped to this month; a leave from the 28th of the previous month
                        // to the 3rd excludes 3 days. These two queries run once for each such
                        // month.
                        var monthStart = new DateTime(curY, curM, 1);
                        var monthEnd = new DateTime(curY, curM, daysInMonth);

                        var prevSick = await db.SickLeaves
                            .AsNoTracking()
                            .Where(s => s.EmployeeId == employeeId &&
                                        s.StartDate <= monthEnd && s.EndDate >= monthStart)
                            .ToListAsync();
                        foreach (var s in prevSick)
                        {
                            var start = s.StartDate < monthStart ? monthStart : s.StartDate;
                            var end = s.EndDate > monthEnd ? monthEnd : s.EndDate;
                            excludedDays += (int)(end - start).TotalDays + 1;
                        }

                        var prevVacations = await db.VacationSchedules
                            .AsNoTracking()
                            .Where(v => v.EmployeeId == employeeId &&
                                        v.Status != VacationStatus.Cancelled &&
                                        (v.LeaveType == LeaveType.AnnualPaid ||
                                         v.LeaveType == LeaveType.AnnualAdditional) &&
                                        v.StartDate <= monthEnd && v.EndDate >= monthStart)
                            .ToListAsync();
                        foreach (var v in prevVacations)
                        {
                            var start = v.StartDate < monthStart ? monthStart : v.StartDate;
                            var end = v.EndDate > monthEnd ? monthEnd : v.EndDate;
                            excludedDays += (int)(end - start).TotalDays + 1;
                        }
                    }
                    // Overlapping leaves can exclude more days than the month has, and the floor
                    // of zero keeps the count from going negative.
                    totalWorkedDaysInFullPeriod += Math.Max(0, daysInMonth - excludedDays);
                }
                else
                {
                    // Місяці без проведених виплат — спираємося на історичну ставку, якщо у цей період було нарахування
                    var hist = salaryHistories.FirstOrDefault(h => h.Year == curY && h.Month == curM);
                    if (hist != null && hist.GrossSalary > 0)
                    {
                        totalCalculatedIncome += hist.GrossSalary;
                        // A history row without calendar days counts the whole month.
                        int calDays = hist.CalendarDays > 0 ? hist.CalendarDays : daysInMonth;
                        totalWorkedDaysInFullPeriod += calDays;
                    }
                }

                iter = iter.AddMonths(1);
            }

            // With no usable income or days, the rate falls back to the monthly salary divided by
            // the average month length.
            if (totalCalculatedIncome <= 0 || totalWorkedDaysInFullPeriod <= 0)
            {
                decimal daily = fullMonthlyGross / AverageMonthDays; // резервний аргумент, а не фактичне нарахування
                return ApplyDailyCaps(daily, minWage, hasSeniorityLessThan6MonthsInYear);
            }

            // For example, 60000 of income over 300 counted days gives 200 per day before the
            // caps.
            decimal avgDailySalary = totalCalculatedIncome / totalWorkedDaysInFullPeriod;
            return ApplyDailyCaps(avgDailySalary, minWage, hasSeniorityLessThan6MonthsInYear);
        }

        /// <summary>
        /// Caps the daily amount at fifteen minimum wages per average month, and for short
        /// seniority at one minimum wage, rounding only at the end. With a minimum wage of 8000,
        /// the ceiling is 3942.18 and the short-seniority limit is 262.81.
        /// </summary>
        private static decimal ApplyDailyCaps(decimal dailySalary, decimal minWage, bool hasSeniorityLessThan6Months)
        {
            decimal maxDailyCap = minWage * MaxEsvBaseMultiplier / AverageMonthDays;
            decimal computedDaily = Math.Min(dailySalary, maxDailyCap);

            if (hasSeniorityLessThan6Months)
            {
                decimal minDailyWage = minWage / AverageMonthDays;
                computedDaily = Math.Min(computedDaily, minDailyWage);
            }

            return Math.Round(computedDaily, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Cuts dates to midnight and marks them UTC without shifting the clock value. Id 0 inserts
        /// a new row. Any other id copies the record's values onto the stored row, and throws
        /// InvalidOperationException when no row has that id.
        /// </summary>
        public async Task SaveSickLeaveAsync(SickLeave sickLeave)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            sickLeave.StartDate = DateTime.SpecifyKind(sickLeave.StartDate.Date, DateTimeKind.Utc);
            sickLeave.EndDate = DateTime.SpecifyKind(sickLeave.EndDate.Date, DateTimeKind.Utc);

            if (sickLeave.Id == 0)
            {
                db.SickLeaves.Add(sickLeave);
            }
            else
            {
                var existing = await db.SickLeaves.FirstOrDefaultAsync(s => s.Id == sickLeave.Id);
                if (existing != null)
                {
                    db.Entry(existing).CurrentValues.SetValues(sickLeave);
                }
                else
                {
                    throw new InvalidOperationException($"Лікарняний лист з ID {sickLeave.Id} не знайдено.");
                }
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Removes the row with that id and saves; an id that does not exist is ignored without
        /// error.
        /// </summary>
        public async Task DeleteSickLeaveAsync(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var sickLeave = await db.SickLeaves.FirstOrDefaultAsync(s => s.Id == id);
            if (sickLeave != null)
            {
                db.SickLeaves.Remove(sickLeave);
                await db.SaveChangesAsync();
            }
        }
    }
}
