/*
 * Stores and reads vacation records for payroll, and works out two figures from stored data: an
 * employee's annual-leave balance and a month-by-month earnings breakdown for a vacation's
 * reference period. Each method opens its own context from the injected factory and disposes it
 * before returning, so the service keeps no state between calls and query results come back
 * untracked. Saving reattaches a schedule by Id, either inserting it or copying its values onto
 * the stored row. The balance combines months of service, excluded leave periods, opening balances
 * and used days. The breakdown walks up to twelve prior months and takes payroll, salary history
 * or an excluded placeholder for each month.
 */
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElbeDor.Services.Payroll
{
    /// <summary>
    /// Has no mutable state besides the context factory, so one instance can serve concurrent
    /// callers, each with its own context.
    /// </summary>
    public class VacationCalculationService
    {
        /// <summary>
        /// Creates a fresh context per call, so entities loaded in one method are never tracked by
        /// another method's context.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;

        public VacationCalculationService(IDbContextFactory<AppDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task<List<VacationSchedule>> GetVacationsAsync(int companyId)
        {
            // Returns a company's schedules newest start first, with the employee, person and both
            // linked documents loaded; the entities are detached, so editing them has no effect
            // until they go back through SaveVacationAsync.
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            return await db.VacationSchedules
                .Include(v => v.Employee).ThenInclude(e => e.Person)
                .Include(v => v.ApplicationDocument)
                .Include(v => v.OrderDocument)
                .AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .OrderByDescending(v => v.StartDate)
                .ToListAsync().ConfigureAwait(false);
        }

        public async Task<List<GeneratedDocument>> GetPendingApplicationsAsync(int companyId, List<int> calculatedAppIds)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            // Collects dismissal-order ids already used by a non-cancelled Compensation schedule,
            // so those orders drop out of the pending list below.
            var existingCompensationOrderIds = await db.VacationSchedules
                .Where(v => v.CompanyId == companyId && v.LeaveType == LeaveType.Compensation && v.OrderDocumentId != null && v.Status != VacationStatus.Cancelled)
                .Select(v => v.OrderDocumentId!.Value)
                .ToListAsync().ConfigureAwait(false);

            // Keeps non-cancelled vacation and unpaid-vacation applications whose ids are not in
            // calculatedAppIds, plus dismissal orders not yet linked to a compensation; all other
            // document types are never returned.
            return await db.GeneratedDocuments
                .Include(d => d.Employee).ThenInclude(e => e!.Person)
                .AsNoTracking()
                .Where(d => d.CompanyId == companyId && !d.IsCancelled && 
                            ((((d.Type == DocumentType.VacationApplication || d.Type == DocumentType.UnpaidVacationApplication) && !calculatedAppIds.Contains(d.Id)) ||
                            (d.Type == DocumentType.DismissalOrder && !existingCompensationOrderIds.Contains(d.Id)))))
                .OrderByDescending(d => d.CreatedAt)
                .ToListAsync().ConfigureAwait(false);
        }

        public async Task SaveVacationAsync(VacationSchedule vacation)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            
            // SpecifyKind only relabels the value: the time part is dropped and the kind set to
            // UTC with no clock shift, so both dates are midnight values labelled UTC.
            vacation.StartDate = DateTime.SpecifyKind(vacation.StartDate.Date, DateTimeKind.Utc);
            vacation.EndDate = DateTime.SpecifyKind(vacation.EndDate.Date, DateTimeKind.Utc);

            // Unpaid leave always stores zero pay, whatever amounts the caller computed.
            if (vacation.IsUnpaid)
            {
                vacation.AverageDailySalary = 0;
                vacation.TotalAmount = 0;
            }

            // Id 0 marks a new record; any other Id must already exist, or the method throws
            // instead of inserting.
            if (vacation.Id == 0)
            {
                db.VacationSchedules.Add(vacation);
            }
            else
            {
                var existing = await db.VacationSchedules.FirstOrDefaultAsync(v => v.Id == vacation.Id).ConfigureAwait(false);
                if (existing == null)
                {
                    throw new InvalidOperationException($"Розрахунок відпустки з ID {vacation.Id} не знайдено.");
                }
                // SetValues copies scalar properties onto the tracked row, so only changed columns
                // are written; navigation properties on the passed object are not applied.
                db.Entry(existing).CurrentValues.SetValues(vacation);
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        public async Task DeleteVacationAsync(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            // An Id with no row is a silent no-op rather than an error.
            var vacation = await db.VacationSchedules.FindAsync(id).ConfigureAwait(false);
            if (vacation != null)
            {
                db.VacationSchedules.Remove(vacation);
                await db.SaveChangesAsync();
            }
        }

        public async Task<VacationSchedule?> GetPendingVacationForOrderAsync(int companyId, int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            // Picks the schedule with the latest start that has no order number yet; status is not
            // filtered, so cancelled records can be returned too, and null means none.
            return await db.VacationSchedules
                .AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.EmployeeId == employeeId && string.IsNullOrEmpty(v.OrderNumber))
                .OrderByDescending(v => v.StartDate)
                .FirstOrDefaultAsync().ConfigureAwait(false);
        }

        public async Task<(int TotalAccrualDays, int TotalUsedDays, int Remaining)> GetVacationBalanceAsync(int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            var employee = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
            // Returns all zeros when the employee is missing, has no hire date, or has a hire year
            // before 1900.
            if (employee == null || !employee.HireDate.HasValue || employee.HireDate.Value.Year < 1900) 
                return (0, 0, 0);

            // Визначення розрахункової дати: дата звільнення або сьогоднішній день
            var asOfDate = employee.DismissalDate ?? DateTime.Today;

            // Counts whole months of service. Example: hire on day 15 and an as-of date on day 10
            // exactly twelve calendar months later gives 12, then 11 because day 10 is before day
            // 15; a negative result is clamped to 0.
            int totalMonths = (asOfDate.Year - employee.HireDate.Value.Year) * 12 + asOfDate.Month - employee.HireDate.Value.Month;
            if (asOfDate.Day < employee.HireDate.Value.Day) totalMonths--;
            if (totalMonths < 0) totalMonths = 0;

            // Періоди, що не враховуються до стажу для щорічної відпустки
            var nonAccruableVacations = await db.VacationSchedules
                .Where(v => v.EmployeeId == employeeId && v.Status != VacationStatus.Cancelled && v.StartDate <= asOfDate &&
                           (v.LeaveType == LeaveType.UnpaidAgreement ||
                            v.LeaveType == LeaveType.UnpaidMandatory ||
                            v.LeaveType == LeaveType.Mobilization ||
                            v.LeaveType == LeaveType.SuspensionContract))
                .Select(v => new { v.StartDate, v.EndDate, v.LeaveType, v.DaysCount })
                .ToListAsync().ConfigureAwait(false);

            int nonAccruableDaysTotal = 0;
            foreach (var nv in nonAccruableVacations)
            {
                // Days before the hire date do not count, so the overlap starts at whichever is
                // later.
                var overlapStart = nv.StartDate < employee.HireDate.Value ? employee.HireDate.Value : nv.StartDate;

                // Безстрокова мобілізація чи призупинення договору триває до розрахункової дати
                bool isOpenEnded = (nv.LeaveType == LeaveType.Mobilization || nv.LeaveType == LeaveType.SuspensionContract) &&
                                   (nv.EndDate.Year >= 2099 || nv.DaysCount >= 730 || nv.DaysCount == 0);
                var periodEnd = isOpenEnded ? asOfDate : nv.EndDate;
                var overlapEnd = periodEnd < asOfDate ? periodEnd : asOfDate;
                if (overlapEnd >= overlapStart)
                {
                    // Both ends count, so a period starting and ending on the same day adds 1.
                    nonAccruableDaysTotal += (overlapEnd - overlapStart).Days + 1;
                }
            }

            // Тривалість основної відпустки (24 чи 26 к.д.)
            int annualRate = employee.IsDisabled ? 26 : TaxConstants.YearlyVacationDays;

            // Accrual is months times one twelfth of the rate, less excluded days times rate/365.
            // Example with a rate of 24: 11 months gives 22, 30 excluded days remove about 1.97,
            // leaving 20.03, which rounds to 20; a negative total becomes 0.
            decimal accruedDays = totalMonths * ((decimal)annualRate / 12.0m);
            decimal excludedDays = nonAccruableDaysTotal * ((decimal)annualRate / 365.0m);
            int totalAccrualDays = Math.Max(0, (int)Math.Round(accruedDays - excludedDays, MidpointRounding.AwayFromZero));

            // Використані дні до переходу в систему (початкові залишки)
            var obRecord = await db.EmployeeOpeningBalances.Where(b => b.EmployeeId == employeeId).Select(b => (int?)b.PriorUsedVacationDays).FirstOrDefaultAsync().ConfigureAwait(false);
            int openingUsedDays = obRecord ?? 0;

            // Використані дні щорічних відпусток та компенсацій
            int usedDays = (await db.VacationSchedules
                .Where(v => v.EmployeeId == employeeId && v.Status != VacationStatus.Cancelled &&
                           (v.LeaveType == LeaveType.AnnualPaid || v.LeaveType == LeaveType.AnnualAdditional ||
                            v.LeaveType == LeaveType.Compensation))
                .SumAsync(v => (int?)v.DaysCount)
                .ConfigureAwait(false)) ?? 0;

            int totalUsedDays = openingUsedDays + usedDays;
            int balanceDays = totalAccrualDays - totalUsedDays;

            // Only the remaining figure is clamped at 0, so used days can exceed accrued days in
            // the first two values.
            return (totalAccrualDays, totalUsedDays, Math.Max(0, balanceDays));
        }


        // ────────────────────────────────────────────────────────────────────
        // ПОМІСЯЧНА КАЛЬКУЛЯЦІЯ ВІДПУСТОЧНОГО
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Повертає помісячну розбивку заробітку за розрахунковий період
        /// (до 12 календарних місяців перед місяцем початку відпустки).
        /// </summary>
        public async Task<ElbeDor.Domain.VacationCalculationDetailDto> GetVacationCalculationBreakdownAsync(int employeeId, DateTime vacationStartDate, int vacationDays = 0, DateTime? vacationEndDate = null)
        {
            // The result is built first so every early return still carries the employee id and
            // dates. With no end date given, 14 days starting on day 10 end on day 23; zero days
            // makes the end equal the start.
            var result = new ElbeDor.Domain.VacationCalculationDetailDto
            {
                EmployeeId = employeeId,
                VacationStartDate = vacationStartDate,
                VacationEndDate = vacationEndDate ?? (vacationDays > 0 ? vacationStartDate.AddDays(vacationDays - 1) : vacationStartDate),
                VacationDays = vacationDays
            };

            // Start years outside 1990–2100 give a result with no months.
            if (vacationStartDate.Year < 1990 || vacationStartDate.Year > 2100)
            {
                return result; // Порожній результат при фейковій даті
            }

            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            
            var emp = await db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
            if (emp == null || emp.BaseSalary <= 0) return result; // Порожній результат при нульовому окладі
            if (emp.PersonId > 0)
            {
                // The person is loaded by a separate query because the employee was read without
                // includes.
                emp.Person = await db.Persons.AsNoTracking().FirstOrDefaultAsync(p => p.Id == emp.PersonId).ConfigureAwait(false);
            }

            result.EmployeeName = emp.Person?.FullName ?? emp.FullName ?? "Працівник";
            result.Position = emp.Position ?? "Працівник";
            result.TaxId = emp.Person?.TaxId ?? "—";

            // BaseSalary is scaled by WorkRate, and a rate of 0 or less counts as 1.
            decimal daySalary = emp.BaseSalary * (emp.WorkRate > 0 ? emp.WorkRate : 1.0m); // Оклад від рівня ставки
            // The year length follows the vacation start year and is used only in the
            // less-than-a-month case below.
            int yearDays = DateTime.IsLeapYear(vacationStartDate.Year) ? 366 : 365;

            // Визначення періоду попередніх 12-ти календарних місяців (п.2 Порядку № 100)
            var hireDate = emp.HireDate ?? vacationStartDate;
            // The reference window is the twelve whole months before the vacation's month.
            var vacationMonthStart = new DateTime(vacationStartDate.Year, vacationStartDate.Month, 1);
            var earliestAllowedDate = vacationMonthStart.AddMonths(-12);
            
            // Якщо працівника прийнято не з першого числа, період починається з першого числа наступного місяця.
            var startPeriod = hireDate.Day == 1 ? hireDate : new DateTime(hireDate.Year, hireDate.Month, 1).AddMonths(1);
            if (startPeriod < earliestAllowedDate) startPeriod = earliestAllowedDate;
            
            var endPeriod = vacationMonthStart.AddDays(-1); // Кінець попереднього місяця від дати початку відпустки

            // Happens when the period would start after the previous month ends, such as hire on
            // day 15 of the month before the vacation month. A single row is returned, holding the
            // scaled salary times 12 over the year's days.
            if (startPeriod > endPeriod)
            {
                // Менше одного відпрацьованого місяця (п.4 Порядку № 100)
                result.Months.Add(new ElbeDor.Domain.VacationCalculationMonthDto
                {
                    Year = vacationStartDate.Year,
                    Month = vacationStartDate.Month,
                    MonthName = "Розрахунок з окладу (менше 1 міс. роботи)",
                    CalendarDays = yearDays,
                    ExcludedDays = 0,
                    Earnings = daySalary * 12,
                    Notes = "п. 4 Порядку № 100"
                });
                return result;
            }

            // Завантаження фактичних нарахувань (MonthlyPayroll) та архівних окладів (EmployeeSalaryHistory)
            var pastPayrolls = await db.MonthlyPayrolls.AsNoTracking()
                .Where(p => p.EmployeeId == employeeId &&
                            (p.Year > startPeriod.Year || (p.Year == startPeriod.Year && p.Month >= startPeriod.Month)) &&
                            (p.Year < endPeriod.Year || (p.Year == endPeriod.Year && p.Month <= endPeriod.Month)))
                .ToListAsync().ConfigureAwait(false);

            var salaryHistories = await db.EmployeeSalaryHistories.AsNoTracking()
                .Where(h => h.EmployeeId == employeeId &&
                            (h.Year > startPeriod.Year || (h.Year == startPeriod.Year && h.Month >= startPeriod.Month)) &&
                            (h.Year < endPeriod.Year || (h.Year == endPeriod.Year && h.Month <= endPeriod.Month)))
                .ToListAsync().ConfigureAwait(false);

            // Produces exactly one row per month from startPeriod through endPeriod, taken from
            // payroll, salary history or an excluded placeholder in that order.
            for (var d = startPeriod; d <= endPeriod; d = d.AddMonths(1))
            {
                int y = d.Year;
                int m = d.Month;
                int monthDays = DateTime.DaysInMonth(y, m);
                var monthName = DateFormatter.GetMonthName(m);

                var payroll = pastPayrolls.FirstOrDefault(p => p.Year == y && p.Month == m);
                // A payroll row with zero gross salary is skipped in favour of the history
                // fallback.
                if (payroll != null && payroll.GrossSalary > 0)
                {
                    // Заробіток місяця: оплата за відпрацьований час, доплата до мінімальної зарплати,
                    // індексація, відпускні та лікарняні.
                    decimal monthEarnings = payroll.SalaryForWorkedDays + payroll.MinWageSupplement + payroll.IndexationAmount +
                                            payroll.VacationPay + payroll.SickPayEmployer + payroll.SickPayPfu;

                    int excludedDays = 0;
                    var notes = new List<string>();
                    
                    if (!string.IsNullOrWhiteSpace(payroll.DailyStatuses))
                    {
                        // The timesheet is a comma list of per-day codes; tokens are trimmed and
                        // compared case-insensitively.
                        var statuses = payroll.DailyStatuses.Split(',');
                        int leaveDays = statuses.Count(s => 
                               s.Trim().Equals("НА", StringComparison.OrdinalIgnoreCase) ||
                               s.Trim().Equals("ДБ", StringComparison.OrdinalIgnoreCase) ||
                               s.Trim().Equals("ІН", StringComparison.OrdinalIgnoreCase) ||
                               s.Trim().Equals("ПП", StringComparison.OrdinalIgnoreCase));
                            
                        // Дні з позначкою «0» у табелі також виключаються з розрахункового періоду.
                        int zeroStatusDays = statuses.Count(s => s.Trim().Equals("0", StringComparison.OrdinalIgnoreCase));
                            
                        // Leave codes and "0" days both reduce the month, but only leave days get
                        // a note; the stored count is capped at the month's length.
                        excludedDays = leaveDays + zeroStatusDays;
                        
                        if (leaveDays > 0) notes.Add($"Без збереження/увільнення: {leaveDays} дн.");
                    }
                    
                    result.Months.Add(new ElbeDor.Domain.VacationCalculationMonthDto
                    {
                        Year = y,
                        Month = m,
                        MonthName = $"{monthName} {y}",
                        CalendarDays = monthDays,
                        ExcludedDays = Math.Min(monthDays, excludedDays),
                        Earnings = monthEarnings,
                        Notes = string.Join("; ", notes)
                    });
                }
                else
                {
                    // Резервне використання історії (при старих даних)
                    var histRec = salaryHistories.FirstOrDefault(h => h.Year == y && h.Month == m);
                    // History rows count fully, with no excluded days, and use their own
                    // calendar-day count when it is positive.
                    if (histRec != null && histRec.GrossSalary > 0)
                    {
                        result.Months.Add(new ElbeDor.Domain.VacationCalculationMonthDto
                        {
                            Year = y,
                            Month = m,
                            MonthName = $"{monthName} {y}",
                            CalendarDays = histRec.CalendarDays > 0 ? histRec.CalendarDays : monthDays,
                            ExcludedDays = 0,
                            Earnings = histRec.GrossSalary,
                            Notes = "Початкові залишки"
                        });
                    }
                    else
                    {
                        // Немає відомостей за місяць — виключаємо його
                        result.Months.Add(new ElbeDor.Domain.VacationCalculationMonthDto
                        {
                            Year = y,
                            Month = m,
                            MonthName = $"{monthName} {y}",
                            CalendarDays = monthDays,
                            ExcludedDays = monthDays,
                            Earnings = 0,
                            Notes = "Невідпрацьований період (виключено за п. 2 Порядку № 100)"
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Делегує у <see cref="GetVacationCalculationBreakdownAsync(int, DateTime, int, DateTime?)"/>
        /// і повертає середньоденний заробіток з розрахунку.
        /// </summary>
        public async Task<decimal> CalculateAverageDailySalaryAsync(int employeeId, DateTime vacationStartDate)
        {
            // No day count or end date is passed, so the breakdown treats the vacation as starting
            // and ending on the same day.
            var breakdown = await GetVacationCalculationBreakdownAsync(employeeId, vacationStartDate).ConfigureAwait(false);
            return breakdown.AverageDailySalary;
        }
    }
}
