/*
 * Computes and stores monthly payroll rows for a company's employees: the first-half advance, then
 * the full month's gross pay, taxes, alimony and net payout. Every read method opens its own
 * short-lived context from the factory and returns untracked entities. The save methods upsert
 * rows keyed by company, employee, year and month inside a transaction run through the execution
 * strategy. CalculateEmployeeAdvance fills one row in memory from a day-status string.
 * CalculateCompanyMonthBatchAsync loads employees, the previous month's rows, inflation indexes,
 * vacations and sick leaves once, fills each row passed in, and leaves taxes, indexation, alimony
 * and vacation balances to the injected services. The calculation methods persist nothing, and the
 * cash-rounding remainder is read from the previous month's saved row, so that month must be saved
 * before the next one is calculated.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace ElbeDor.Services.Payroll;

public class SalaryCalculationService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no context or tracked
    /// entity is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly VacationCalculationService _vacationService;
    private readonly TaxService _taxService;
    private readonly IndexationCalculationService _indexationService;
    private readonly AlimonyCalculationService _alimonyService;

    public SalaryCalculationService(
        IDbContextFactory<AppDbContext> dbFactory,
        VacationCalculationService vacationService,
        TaxService taxService,
        IndexationCalculationService indexationService,
        AlimonyCalculationService alimonyService)
    {
        _dbFactory = dbFactory;
        _vacationService = vacationService;
        _taxService = taxService;
        _indexationService = indexationService;
        _alimonyService = alimonyService;
    }

    /// <summary>
    /// Selects employees with an order who were on staff for at least one day of the month. The
    /// hire date must be unset or no later than the month's last day. The employee must have no
    /// dismissal order, or a dismissal date on or after the first day. For April, a dismissal on 31
    /// March excludes the employee and one on 1 April includes them. A dismissal order with no date
    /// excludes the employee.
    /// </summary>
    public async Task<List<Domain.Employee>> GetEligibleEmployeesForMonthAsync(int companyId, int year, int month)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        // Only the date parts of these bounds are compared in the filter, so the 23:59:59 time and
        // the UTC kind do not affect which days match.
        var firstDayOfMonth = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var lastDayOfMonth = new DateTime(year, month, DateTime.DaysInMonth(year, month), 23, 59, 59, DateTimeKind.Utc);

        return await db.Employees.AsNoTracking()
            .Include(e => e.Person)
            .Where(emp => emp.CompanyId == companyId &&
                          emp.HasOrder &&
                          (emp.HireDate == null || emp.HireDate.Value.Date <= lastDayOfMonth.Date) &&
                          (!emp.HasDismissalOrder || (emp.DismissalDate.HasValue && emp.DismissalDate.Value.Date >= firstDayOfMonth.Date)))
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every employee of the company with the person loaded, whatever their order or
    /// dismissal state.
    /// </summary>
    public async Task<List<Domain.Employee>> GetCompanyEmployeesAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await db.Employees.AsNoTracking()
            .Include(e => e.Person)
            .Where(emp => emp.CompanyId == companyId)
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rows are sorted by the employee's last name. Rows without a loaded employee or person sort
    /// under an empty string, which puts them first.
    /// </summary>
    public async Task<List<Domain.MonthlyPayroll>> GetMonthlyPayrollsAsync(int companyId, int year, int month)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await db.MonthlyPayrolls.AsNoTracking()
            .Include(p => p.Employee)!.ThenInclude(e => e!.Person)
            .Where(p => p.CompanyId == companyId && p.Year == year && p.Month == month)
            .OrderBy(p => p.Employee != null && p.Employee.Person != null ? p.Employee.Person.LastName : "")
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sorts by month first and by last name within each month, so a year's rows come back grouped
    /// month by month.
    /// </summary>
    public async Task<List<Domain.MonthlyPayroll>> GetYearlyPayrollsAsync(int companyId, int year)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        return await db.MonthlyPayrolls.AsNoTracking()
            .Include(p => p.Employee)!.ThenInclude(e => e!.Person)
            .Where(p => p.CompanyId == companyId && p.Year == year)
            .OrderBy(p => p.Month)
            .ThenBy(p => p.Employee != null && p.Employee.Person != null ? p.Employee.Person.LastName : "")
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no employee has this id.
    /// </summary>
    public async Task<Domain.Employee?> GetEmployeeWithPersonAsync(int employeeId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await db.Employees.AsNoTracking().Include(e => e.Person).FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts only the advance part of each row. New rows get the advance amounts, first-half day
    /// counts and advance percent. Existing rows get the advance amounts and first-half counts, and
    /// their month salary fields stay as they were.
    /// </summary>
    public async Task SaveAdvancePayrollsAsync(int companyId, int year, int month, List<Domain.MonthlyPayroll> payrolls)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        // With a retrying execution strategy, EF Core requires a user-started transaction to run
        // inside ExecuteAsync, so the whole block can be replayed as one unit.
        var strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync().ConfigureAwait(false);
            try
            {
                foreach (var item in payrolls)
                {
                    // The lookup queries the database, and rows added earlier in this loop are not
                    // saved until the end, so it does not find them.
                    var existing = await db.MonthlyPayrolls.FirstOrDefaultAsync(p => p.CompanyId == companyId && p.EmployeeId == item.EmployeeId && p.Year == year && p.Month == month).ConfigureAwait(false);

                    if (existing == null)
                    {
                        db.MonthlyPayrolls.Add(new MonthlyPayroll
                        {
                            CompanyId = companyId,
                            EmployeeId = item.EmployeeId,
                            Year = year,
                            Month = month,
                            AdvanceGross = item.AdvanceGross,
                            AdvancePdfo = item.AdvancePdfo,
                            AdvanceVz = item.AdvanceVz,
                            AdvanceEsv = item.AdvanceEsv,
                            AdvanceAmount = item.AdvanceAmount,
                            WorkedDaysFirstHalf = item.WorkedDaysFirstHalf,
                            NormDaysFirstHalf = item.NormDaysFirstHalf,
                            AppliedAdvancePercent = item.AppliedAdvancePercent
                        });
                    }
                    else
                    {
                        existing.AdvanceGross = item.AdvanceGross;
                        existing.AdvancePdfo = item.AdvancePdfo;
                        existing.AdvanceVz = item.AdvanceVz;
                        existing.AdvanceEsv = item.AdvanceEsv;
                        existing.AdvanceAmount = item.AdvanceAmount;
                        existing.WorkedDaysFirstHalf = item.WorkedDaysFirstHalf;
                        existing.NormDaysFirstHalf = item.NormDaysFirstHalf;
                    }
                }
                // One SaveChanges call writes every insert and update. Any exception rolls the
                // transaction back and is rethrown, so a partial list is never committed.
                await db.SaveChangesAsync().ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
            catch { await transaction.RollbackAsync().ConfigureAwait(false); throw; }
        });
    }

    /// <summary>
    /// Upserts the full month result. New rows take both the advance and the salary fields.
    /// Existing rows take the salary, tax and rounding fields, while their advance amounts and
    /// first-half counts stay as saved by the advance step.
    /// </summary>
    public async Task SaveMonthlyPayrollsAsync(int companyId, int year, int month, List<Domain.MonthlyPayroll> payrolls)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        var strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync().ConfigureAwait(false);
            try
            {
                foreach (var item in payrolls)
                {
                    var existing = await db.MonthlyPayrolls.FirstOrDefaultAsync(p => p.CompanyId == companyId && p.EmployeeId == item.EmployeeId && p.Year == year && p.Month == month).ConfigureAwait(false);

                    if (existing == null)
                    {
                        db.MonthlyPayrolls.Add(new MonthlyPayroll
                        {
                            CompanyId = companyId,
                            EmployeeId = item.EmployeeId,
                            Year = year,
                            Month = month,
                            AdvanceGross = item.AdvanceGross,
                            AdvancePdfo = item.AdvancePdfo,
                            AdvanceVz = item.AdvanceVz,
                            AdvanceEsv = item.AdvanceEsv,
                            AdvanceAmount = item.AdvanceAmount,
                            WorkedDaysFirstHalf = item.WorkedDaysFirstHalf,
                            NormDaysFirstHalf = item.NormDaysFirstHalf,
                            WorkedDays = item.WorkedDays,
                            NormDays = item.NormDays,
                            GrossSalary = item.GrossSalary,
                            TotalAmount = item.GrossSalary,
                            SalaryForWorkedDays = item.SalaryForWorkedDays,
                            MinWageSupplement = item.MinWageSupplement,
                            IndexationAmount = item.IndexationAmount,
                            VacationPay = item.VacationPay,
                            VacationCompensation = item.VacationCompensation,
                            SickPayEmployer = item.SickPayEmployer,
                            SickPayPfu = item.SickPayPfu,
                            Pdfo = item.Pdfo,
                            Vz = item.Vz,
                            AlimonyAmount = item.AlimonyAmount,
                            RoundingRemainderIn = item.RoundingRemainderIn,
                            RoundingRemainderOut = item.RoundingRemainderOut,
                            NetSalary = item.NetSalary,
                            Esv = item.Esv,
                            EsvDiff = item.EsvDiff,
                            DailyStatuses = item.DailyStatuses,
                            AppliedPdfoRate = item.AppliedPdfoRate,
                            AppliedVzRate = item.AppliedVzRate,
                            AppliedEsvRate = item.AppliedEsvRate,
                            AppliedMinWage = item.AppliedMinWage,
                            AppliedLivingWage = item.AppliedLivingWage,
                            AppliedIndexationPercent = item.AppliedIndexationPercent,
                            AppliedAdvancePercent = item.AppliedAdvancePercent
                        });
                    }
                    else
                    {
                        existing.WorkedDays = item.WorkedDays;
                        existing.NormDays = item.NormDays;
                        existing.GrossSalary = item.GrossSalary;
                        existing.TotalAmount = item.GrossSalary;
                        existing.SalaryForWorkedDays = item.SalaryForWorkedDays;
                        existing.MinWageSupplement = item.MinWageSupplement;
                        existing.IndexationAmount = item.IndexationAmount;
                        existing.VacationPay = item.VacationPay;
                        existing.VacationCompensation = item.VacationCompensation;
                        existing.SickPayEmployer = item.SickPayEmployer;
                        existing.SickPayPfu = item.SickPayPfu;
                        existing.Pdfo = item.Pdfo;
                        existing.Vz = item.Vz;
                        existing.AlimonyAmount = item.AlimonyAmount;
                        existing.RoundingRemainderIn = item.RoundingRemainderIn;
                        existing.RoundingRemainderOut = item.RoundingRemainderOut;
                        existing.NetSalary = item.NetSalary;
                        existing.Esv = item.Esv;
                        existing.EsvDiff = item.EsvDiff;
                        existing.AppliedIndexationPercent = item.AppliedIndexationPercent;
                        existing.AppliedLivingWage = item.AppliedLivingWage;
                        existing.AppliedPdfoRate = item.AppliedPdfoRate;
                        existing.AppliedVzRate = item.AppliedVzRate;
                        existing.AppliedEsvRate = item.AppliedEsvRate;
                        existing.AppliedMinWage = item.AppliedMinWage;
                        // Зареєстровані фактичні статуси перезаписуються, лише якщо вони реально передані
                        if (!string.IsNullOrEmpty(item.DailyStatuses))
                        {
                            existing.DailyStatuses = item.DailyStatuses;
                        }
                    }
                }
                await db.SaveChangesAsync().ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
            catch { await transaction.RollbackAsync().ConfigureAwait(false); throw; }
        });
    }

    /// <summary>
    /// Fills the advance fields of the given row in place and returns the same instance. The
    /// advance is the monthly salary scaled by the work rate, divided by the whole month's norm
    /// days and multiplied by the days worked in the first half. For example, a salary of 20000 at
    /// rate 1 with 22 norm days and 10 worked days gives 20000 / 22 * 10 = 9090.909..., rounded to
    /// 9090.91. NormDaysFirstHalf is only stored and is not used in the amount.
    /// </summary>
    public Domain.MonthlyPayroll CalculateEmployeeAdvance(
        Domain.MonthlyPayroll payroll,
        Domain.Employee emp,
        int year,
        int month,
        string? dailyStatuses,
        Domain.Enums.CashRoundingType companyRounding = Domain.Enums.CashRoundingType.RoundTo1Hryvnia)
    {
        var normDays = WorkCalendarHelper.GetWorkingDaysInMonth(year, month);
        var normDaysFirstHalf = WorkCalendarHelper.GetWorkingDaysFirstHalf(year, month);
        var workedDaysFirstHalf = GetWorkedDaysFirstHalf(dailyStatuses);

        payroll.NormDays = normDays;
        payroll.NormDaysFirstHalf = normDaysFirstHalf;
        payroll.WorkedDaysFirstHalf = workedDaysFirstHalf;
        payroll.DailyStatuses = dailyStatuses;

        // Day counts and statuses are stored before this check, so even a zero advance keeps them.
        // An empty status string counts as zero worked days here, so a missing timesheet yields no
        // advance.
        if (normDays <= 0 || workedDaysFirstHalf <= 0)
        {
            payroll.AdvanceGross = 0m;
            payroll.AdvancePdfo = 0m;
            payroll.AdvanceVz = 0m;
            payroll.AdvanceEsv = 0m;
            payroll.AdvanceAmount = 0m;
            return payroll;
        }

        var advanceGross = Math.Round(emp.BaseSalary * emp.WorkRate / normDays * workedDaysFirstHalf, 2, MidpointRounding.AwayFromZero);

        var (advancePdfo, advanceVz, advanceEsv, netAdvance) = _taxService.CalculateAdvanceTaxes(advanceGross, year, emp.IsDisabled);

        var advanceAmount = netAdvance;
        // Only cash payments are rounded to the company's step. Other payment types keep the exact
        // net amount in kopecks.
        if (emp.PaymentType == SalaryPaymentType.Cash)
        {
            advanceAmount = ApplyCashRounding(netAdvance, companyRounding);
        }

        payroll.AdvanceGross = advanceGross;
        payroll.AdvancePdfo = advancePdfo;
        payroll.AdvanceVz = advanceVz;
        payroll.AdvanceEsv = advanceEsv;
        payroll.AdvanceAmount = advanceAmount;

        return payroll;
    }

    /// <summary>
    /// Fills each row passed in, in place, and returns those rows. Rows whose employee is not found
    /// are skipped, so the result can be shorter than the input. All lookup data is loaded up front
    /// in a few queries. The vacation service is called per employee only for dismissal
    /// compensation. A missing company falls back to rounding to one hryvnia.
    /// </summary>
    public async Task<List<Domain.MonthlyPayroll>> CalculateCompanyMonthBatchAsync(
        int companyId,
        int year,
        int month,
        List<Domain.MonthlyPayroll> currentPayrolls)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        var firmData = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId).ConfigureAwait(false);
        var roundingRule = firmData?.CashRounding ?? CashRoundingType.RoundTo1Hryvnia;

        var empIds = currentPayrolls.Select(p => p.EmployeeId).Distinct().ToList();

        var employees = await db.Employees.AsNoTracking()
            .Include(e => e.Person)
            .Where(e => empIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id).ConfigureAwait(false);

        // Tax settings, minimum wage, living wage and norm days depend only on the year and month,
        // so they are computed once for the whole batch.
        var taxConfig = _taxService.GetYearConfig(year);
        var minWage = _taxService.GetMinWage(year, month);
        var livingWage = _taxService.GetLivingWage(year, month);
        var normDays = WorkCalendarHelper.GetWorkingDaysInMonth(year, month);

        var monthStart = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var monthEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month), 23, 59, 59, DateTimeKind.Utc);

        // For January 2025, this gives December 2024, whose saved remainder becomes this month's
        // input.
        int prevYear = month == 1 ? year - 1 : year;
        int prevMonth = month == 1 ? 12 : month - 1;

        // At most one previous row per employee is expected; ToDictionaryAsync throws if two rows
        // share an employee id.
        var prevPayrolls = await db.MonthlyPayrolls.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.Year == prevYear && p.Month == prevMonth && empIds.Contains(p.EmployeeId))
            .ToDictionaryAsync(p => p.EmployeeId).ConfigureAwait(false);

        // The whole index table is loaded in chronological order and handed to the indexation
        // service for every employee.
        var inflationIndexes = await db.InflationIndexes.AsNoTracking().OrderBy(i => i.Year).ThenBy(i => i.Month).ToListAsync().ConfigureAwait(false);

        // Keeps any vacation that overlaps the month by at least one day, skipping cancelled ones.
        // A vacation that starts in March and ends in April is loaded for both months.
        var allVacations = await db.VacationSchedules.AsNoTracking()
            .Where(v => empIds.Contains(v.EmployeeId) && v.StartDate <= monthEnd && v.EndDate >= monthStart && v.Status != VacationStatus.Cancelled)
            .ToListAsync().ConfigureAwait(false);

        var allSickLeaves = await db.SickLeaves.AsNoTracking()
            .Where(s => empIds.Contains(s.EmployeeId) && s.StartDate <= monthEnd && s.EndDate >= monthStart)
            .ToListAsync().ConfigureAwait(false);

        var results = new List<Domain.MonthlyPayroll>();

        foreach (var payroll in currentPayrolls)
        {
            // Employees missing from the loaded set are skipped silently.
            if (!employees.TryGetValue(payroll.EmployeeId, out var emp)) continue;

            var workedDays = CalculateWorkedDays(payroll.DailyStatuses, normDays);
            var rateFactor = emp.WorkRate;
            var monthlyBaseSalary = emp.BaseSalary * rateFactor;
            // This figure is kept unrounded until storage. For example, a base salary of 20000 at
            // rate 0.5 gives 10000; with 20 norm days and 15 worked days, that is 7500.
            var rawSalaryForWorkedDays = normDays > 0 ? monthlyBaseSalary / normDays * workedDays : 0m;

            var (indexPercent, rawIndexAmount) = _indexationService.Calculate(emp, year, month, workedDays, normDays, livingWage, inflationIndexes);

            var rawMinWageSupplement = CalculateMinWageSupplement(emp, workedDays, normDays, minWage, rawSalaryForWorkedDays, rawIndexAmount);

            var rawVacationPay = 0m;
            // Paid vacations are charged per calendar day inside the month, weekends included, and
            // the range is inclusive. A vacation from 28 March to 5 April charged in April covers
            // 1 to 5 April, which is 5 days times AverageDailySalary, rounded per vacation.
            foreach (var vacation in allVacations.Where(v => v.EmployeeId == emp.Id && !v.IsUnpaid && v.LeaveType != LeaveType.Compensation))
            {
                var overlapStart = vacation.StartDate < monthStart ? monthStart : vacation.StartDate;
                var overlapEnd = vacation.EndDate > monthEnd ? monthEnd : vacation.EndDate;
                var overlapDays = (overlapEnd.Date - overlapStart.Date).Days + 1;

                if (overlapDays > 0)
                {
                    rawVacationPay += Math.Round(vacation.AverageDailySalary * overlapDays, 2, MidpointRounding.AwayFromZero);
                }
            }

            var rawVacationCompensation = 0m;
            // A compensation record wins over the dismissal path, and its TotalAmount is taken
            // whole, without proration. Only the first such record for the employee is used.
            var compVacationLocal = allVacations.FirstOrDefault(v => v.EmployeeId == emp.Id && v.LeaveType == LeaveType.Compensation);

            if (compVacationLocal != null)
            {
                rawVacationCompensation = compVacationLocal.TotalAmount;
            }
            else if (emp.HasDismissalOrder && emp.DismissalDate.HasValue && emp.DismissalDate.Value.Date >= monthStart.Date && emp.DismissalDate.Value.Date <= monthEnd.Date)
            {
                // When the dismissal falls in this month, the remaining leave days are paid at the
                // average daily salary as of the dismissal date. For example, 12 days at 850.333
                // gives 10203.996, rounded to 10204.00. No compensation is paid when the balance
                // is zero or negative.
                var (_, _, balanceDays) = await _vacationService.GetVacationBalanceAsync(emp.Id).ConfigureAwait(false);
                if (balanceDays > 0)
                {
                    var comp = await _vacationService.CalculateAverageDailySalaryAsync(emp.Id, emp.DismissalDate.Value).ConfigureAwait(false);
                    rawVacationCompensation = Math.Round(balanceDays * comp, 2, MidpointRounding.AwayFromZero);
                }
            }

            var rawSickPayEmployer = 0m;
            var rawSickPayPfu = 0m;
            foreach (var sl in allSickLeaves.Where(s => s.EmployeeId == emp.Id))
            {
                // Days are counted from the leave's own start, even before this month, so employer
                // days already used in an earlier month are not charged again. For leave from 28
                // March to 6 April with 5 employer days, April gets 1 employer day (1 April) and 5
                // Pfu days (2 to 6 April).
                var d = sl.StartDate.Date;
                var calDayOffset = 1;
                var employerDayEnd = sl.EmployerDays;

                while (d <= sl.EndDate.Date)
                {
                    if (d >= monthStart.Date && d <= monthEnd.Date)
                    {
                        if (calDayOffset <= employerDayEnd)
                        {
                            rawSickPayEmployer += sl.AverageDailySalary;
                        }
                        else
                        {
                            rawSickPayPfu += sl.AverageDailySalary;
                        }
                    }
                    d = d.AddDays(1);
                    calDayOffset++;
                }
            }

            // The components are summed unrounded and rounded only once here. Each component is
            // rounded separately for storage, so the stored parts need not add up exactly to
            // GrossSalary.
            var rawGrossSalary = Math.Round(
                rawSalaryForWorkedDays
                + rawMinWageSupplement + rawIndexAmount
                + rawVacationPay + rawVacationCompensation
                + rawSickPayEmployer + rawSickPayPfu,
                2, MidpointRounding.AwayFromZero);

            // True only when the employee covers the whole month: hired on or before the first
            // day, and not dismissed before the last day. Someone hired on 10 April gets false for
            // April, while a dismissal on 30 April still gives true.
            var needsPensionDeduction = (!emp.HireDate.HasValue || emp.HireDate.Value.Date <= monthStart.Date)
                && (!emp.DismissalDate.HasValue || emp.DismissalDate.Value.Date >= monthEnd.Date);

            var (pdfo, vz, esv, esvDiff, netAfterTaxes) = _taxService.CalculateSalaryTaxes(rawGrossSalary, year, month, emp.IsMainJob, emp.IsDisabled, needsPensionDeduction);

            // The advance already paid and the alimony are taken from the net amount. The result
            // is floored at zero, so a net of 5000 against a 6000 advance pays 0.
            var advancePaid = payroll.AdvanceAmount;
            var alimony = _alimonyService.Calculate(emp, netAfterTaxes, advancePaid, monthStart, monthEnd);
            var rawNetPayout = Math.Max(0m, netAfterTaxes - advancePaid - alimony);

            // The remainder left over from the previous month's cash rounding is added to this
            // month's payout. When there is no previous row, it is zero.
            var prevRem = prevPayrolls.TryGetValue(emp.Id, out var prev) ? prev.RoundingRemainderOut : 0m;
            var totalInOut = rawNetPayout + prevRem;
            var finalNetPayout = totalInOut;
            var remainderOut = 0m;

            // Cash payouts are rounded, and the difference is carried into the next month. For
            // 12345.67 rounded to a hryvnia, the payout is 12346 and the carried remainder is
            // -0.33. Non-cash payouts include the incoming remainder in full and carry nothing.
            if (emp.PaymentType == SalaryPaymentType.Cash && totalInOut > 0)
            {
                finalNetPayout = ApplyCashRounding(totalInOut, roundingRule);
                remainderOut = Math.Round(totalInOut - finalNetPayout, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                finalNetPayout = totalInOut;
                remainderOut = 0m;
            }

            // The row keeps a reference to the loaded employee so callers can show names without
            // another query.
            payroll.Employee = emp;
            payroll.NormDays = normDays;
            payroll.WorkedDays = workedDays;
            payroll.SalaryForWorkedDays = Math.Round(rawSalaryForWorkedDays, 2, MidpointRounding.AwayFromZero);
            payroll.MinWageSupplement = Math.Round(rawMinWageSupplement, 2, MidpointRounding.AwayFromZero);
            payroll.IndexationAmount = Math.Round(rawIndexAmount, 2, MidpointRounding.AwayFromZero);
            payroll.VacationPay = Math.Round(rawVacationPay, 2, MidpointRounding.AwayFromZero);
            payroll.VacationCompensation = Math.Round(rawVacationCompensation, 2, MidpointRounding.AwayFromZero);
            payroll.SickPayEmployer = Math.Round(rawSickPayEmployer, 2, MidpointRounding.AwayFromZero);
            payroll.SickPayPfu = Math.Round(rawSickPayPfu, 2, MidpointRounding.AwayFromZero);
            payroll.GrossSalary = rawGrossSalary;
            payroll.Pdfo = pdfo;
            payroll.Vz = vz;
            payroll.AlimonyAmount = alimony;
            payroll.RoundingRemainderIn = prevRem;
            payroll.RoundingRemainderOut = remainderOut;
            payroll.NetSalary = finalNetPayout;
            payroll.TotalAmount = rawGrossSalary;
            payroll.Esv = esv;
            payroll.EsvDiff = esvDiff;
            // The rates and wages actually used are copied onto the row, so a stored row can be
            // explained later even if the yearly settings change. The advance percent is the
            // default constant, not a value taken from the advance calculation.
            payroll.AppliedPdfoRate = taxConfig.PdfoRate;
            payroll.AppliedVzRate = taxConfig.MilitaryTaxRate;
            payroll.AppliedEsvRate = emp.IsDisabled ? taxConfig.EsvDisabledRate : taxConfig.EsvRate;
            payroll.AppliedMinWage = minWage;
            payroll.AppliedLivingWage = livingWage;
            payroll.AppliedIndexationPercent = indexPercent;
            payroll.AppliedAdvancePercent = TaxConstants.DefaultAdvancePercent;

            results.Add(payroll);
        }
        return results;
    }

    /// <summary>
    /// Runs the batch for one unsaved row built from the given statuses and advance. The advance
    /// must be passed in, because the batch subtracts it from the payout. If the batch skips the
    /// employee as unknown, this throws instead of returning null.
    /// </summary>
    public async Task<Domain.MonthlyPayroll> CalculateEmployeeMonthAsync(
        int companyId,
        int employeeId,
        int year,
        int month,
        string? dailyStatuses = null,
        decimal existingAdvance = 0m)
    {
        var dummyPayroll = new Domain.MonthlyPayroll
        {
            CompanyId = companyId,
            EmployeeId = employeeId,
            Year = year,
            Month = month,
            DailyStatuses = dailyStatuses,
            AdvanceAmount = existingAdvance
        };

        var batch = await CalculateCompanyMonthBatchAsync(companyId, year, month, new List<Domain.MonthlyPayroll> { dummyPayroll }).ConfigureAwait(false);

        return batch.FirstOrDefault() ?? throw new InvalidOperationException($"Працівника з ID {employeeId} не знайдено.");
    }

    /// <summary>
    /// Counts the comma-separated day entries that parse as a positive number or equal "Р" or "8".
    /// For example, "8, 8,0,7.5,X" counts 3. An empty or blank string means the whole norm, so a
    /// month with no timesheet is paid in full.
    /// </summary>
    private static int CalculateWorkedDays(string? dailyStatuses, int normDays)
    {
        if (string.IsNullOrWhiteSpace(dailyStatuses)) return normDays;
        var days = dailyStatuses.Split(',');
        return days.Count(s =>
        {
            var val = s.Trim().ToUpperInvariant();
            return (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hours) && hours > 0) || val == "Р" || val == "8";
        });
    }

    /// <summary>
    /// No supplement is paid with no worked days, or when the full base salary, before the work
    /// rate is applied, already reaches the minimum wage. Otherwise the legal minimum is prorated
    /// by rate and days. For example, a minimum of 8000 at rate 1 for 11 of 22 days gives 4000;
    /// paid salary 3500 plus indexation 100 is 3600, so the supplement is 400. Math.Max avoids
    /// dividing by zero norm days.
    /// </summary>
    private static decimal CalculateMinWageSupplement(
        Domain.Employee emp,
        int workedDays,
        int normDays,
        decimal minWage,
        decimal salaryForWorkedDays,
        decimal indexAmount)
    {
        if (workedDays <= 0 || emp.BaseSalary >= minWage)
        {
            return 0m;
        }

        var legalMinSalary = Math.Round(minWage * emp.WorkRate * ((decimal)workedDays / Math.Max(1, normDays)), 2, MidpointRounding.AwayFromZero);

        var actualRealPaid = salaryForWorkedDays + indexAmount;

        if (actualRealPaid < legalMinSalary)
        {
            return Math.Round(legalMinSalary - actualRealPaid, 2, MidpointRounding.AwayFromZero);
        }

        return 0m;
    }

    /// <summary>
    /// Counts worked entries among the first 15 day entries using the same rule as the full-month
    /// count. Unlike that count, an empty string gives 0 rather than the norm.
    /// </summary>
    public static int GetWorkedDaysFirstHalf(string? dailyStatuses)
    {
        if (string.IsNullOrWhiteSpace(dailyStatuses)) return 0;
        var days = dailyStatuses.Split(',');
        return days.Take(15).Count(d =>
        {
            var val = d?.Trim().ToUpperInvariant();
            return decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hours) ? hours > 0 : (val == "Р" || val == "8");
        });
    }

    /// <summary>
    /// Loads the month's rows with employee and person, sorted by last name, with missing names
    /// sorting first.
    /// </summary>
    public async Task<List<Domain.MonthlyPayroll>> GetPayrollsWithDetailsAsync(int companyId, int year, int month)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await db.MonthlyPayrolls.AsNoTracking()
            .Include(p => p.Employee).ThenInclude(e => e!.Person)
            .Where(p => p.CompanyId == companyId && p.Year == year && p.Month == month)
            .OrderBy(p => p.Employee != null && p.Employee.Person != null ? p.Employee.Person.LastName : "")
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Zero and negative amounts become 0. The 50-kopeck step doubles, rounds and halves: 100.74
    /// becomes 100.50, and 100.75 becomes 101.00 because midpoints round away from zero. Unknown
    /// rounding types leave the amount unchanged.
    /// </summary>
    public static decimal ApplyCashRounding(decimal amount, CashRoundingType roundingType)
    {
        if (amount <= 0) return 0m;

        return roundingType switch
        {
            CashRoundingType.RoundTo1Hryvnia => Math.Round(amount, 0, MidpointRounding.AwayFromZero),
            CashRoundingType.RoundTo50Kopecks => Math.Round(amount * 2, 0, MidpointRounding.AwayFromZero) / 2m,
            _ => amount
        };
    }
}
