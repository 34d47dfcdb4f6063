/*
 * Builds and stores a monthly timesheet per employee, where each day is one string: either worked
 * hours or a status code. A month is kept as one comma-joined string on the employee's
 * MonthlyPayroll row. A caller picks employees with GetActiveEmployeesForMonthAsync, fills their
 * grid from saved rows via LoadTimesheetDataAsync or from sick leaves, vacations and weekends via
 * GenerateAutoFilledNormAsync, and passes the grid to SaveTimesheetAsync. Each method opens and
 * disposes its own context from the factory, so calls share no tracked state. CalculateWorkedDays
 * and CalculateWorkedHours turn the same day strings back into totals.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace ElbeDor.Services.Payroll
{
    public class TimesheetService
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;

        public TimesheetService(IDbContextFactory<AppDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Returns employees with an order whose employment overlaps the month: hired on or before
        /// its last day (or with no hire date), and either without a dismissal order or dismissed
        /// on or after its first day. Example: someone dismissed on 15 March appears for March but
        /// not for April. A dismissal order with no dismissal date excludes the employee. Results
        /// are sorted by last name, and a missing person sorts as an empty name.
        /// </summary>
        public async Task<List<Employee>> GetActiveEmployeesForMonthAsync(int companyId, int year, int month)
        {
            // A non-positive company id returns an empty list without touching the database.
            if (companyId <= 0) return new List<Employee>();
            using var db = await _dbFactory.CreateDbContextAsync();
            
            var firstDayOfMonth = new DateTime(year, month, 1);
            var lastDayOfMonth = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            return await db.Employees.Include(e => e.Person).AsNoTracking()
                .Where(e => e.CompanyId == companyId && e.HasOrder && 
                            (e.HireDate == null || e.HireDate.Value.Date <= lastDayOfMonth) && 
                            (!e.HasDismissalOrder || (e.DismissalDate.HasValue && e.DismissalDate.Value.Date >= firstDayOfMonth)))
                .OrderBy(e => e.Person != null ? e.Person.LastName : "").ToListAsync();
        }

        /// <summary>
        /// Splits each stored DailyStatuses on commas and pads it with empty strings up to the
        /// month length. For example, a stored "8,8,В" in a 30-day month becomes 3 entries plus 27
        /// blanks. Employees with no row or a blank string get all blanks.
        /// </summary>
        public async Task<Dictionary<int, List<string>>> LoadTimesheetDataAsync(int companyId, int year, int month, List<Employee> employees)
        {
            var result = new Dictionary<int, List<string>>();
            if (companyId <= 0 || !employees.Any()) return result;

            int daysInMonth = DateTime.DaysInMonth(year, month);

            using var db = await _dbFactory.CreateDbContextAsync();
            
            // One query fetches the month's payroll rows, then each employee's row is matched in
            // memory.
            var existingPayrolls = await db.MonthlyPayrolls.AsNoTracking()
                .Where(p => p.CompanyId == companyId && p.Year == year && p.Month == month).ToListAsync();
            
            foreach (var emp in employees)
            {
                var ep = existingPayrolls.FirstOrDefault(p => p.EmployeeId == emp.Id);
                List<string> days;
                
                if (ep != null && !string.IsNullOrWhiteSpace(ep.DailyStatuses))
                {
                    days = ep.DailyStatuses.Split(',').ToList();
                    while (days.Count < daysInMonth) days.Add("");
                }
                else
                {
                    days = Enumerable.Repeat("", daysInMonth).ToList();
                }
                result[emp.Id] = days;
            }

            return result;
        }

        public async Task<Dictionary<int, List<string>>> GenerateAutoFilledNormAsync(int companyId, int year, int month, List<Employee> employees)
        {
            var result = new Dictionary<int, List<string>>();
            if (companyId <= 0 || !employees.Any()) return result;

            using var db = await _dbFactory.CreateDbContextAsync();
            int daysInMonth = DateTime.DaysInMonth(year, month);

            // Loads every sick leave of the company regardless of dates; matching to the employee
            // and day happens in memory for each day.
            var sickLeaves = await db.SickLeaves.AsNoTracking().Where(s => s.CompanyId == companyId).ToListAsync();
            // Cancelled vacations and compensation leave never produce a day code.
            var vacations = await db.VacationSchedules.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.Status != ElbeDor.Domain.Enums.VacationStatus.Cancelled && v.LeaveType != ElbeDor.Domain.Enums.LeaveType.Compensation)
                .ToListAsync();

            foreach (var emp in employees)
            {
                var days = new List<string>();
                for (int day = 1; day <= daysInMonth; day++)
                {
                    var dt = new DateTime(year, month, day);
                    
                    bool isBeforeHire = emp.HireDate.HasValue && dt.Date < emp.HireDate.Value.Date;
                    // A dismissal date only counts when the dismissal order flag is also set.
                    bool isAfterDismissal = emp.DismissalDate.HasValue && emp.HasDismissalOrder && dt.Date > emp.DismissalDate.Value.Date;
                    bool isOutsideDates = isBeforeHire || isAfterDismissal;

                    var sick = sickLeaves.FirstOrDefault(s => s.EmployeeId == emp.Id && s.StartDate.Date <= dt.Date && s.EndDate.Date >= dt.Date);
                    bool isSick = sick != null;

                    // Mobilization and contract suspension are open-ended: any day on or after the
                    // start matches, whatever the end date. Other leave types match only from
                    // start to end inclusive. Only the first match found is used.
                    var vr = vacations.FirstOrDefault(v => v.EmployeeId == emp.Id && 
                        ((v.LeaveType == ElbeDor.Domain.Enums.LeaveType.Mobilization || v.LeaveType == ElbeDor.Domain.Enums.LeaveType.SuspensionContract)
                         ? (dt.Date >= v.StartDate.Date)
                         : (v.StartDate.Date <= dt.Date && v.EndDate.Date >= dt.Date)));

                    // Precedence per day: outside hire or dismissal dates gives "0", then sick
                    // leave (maternity gets its own code), then vacation, then Saturday or Sunday,
                    // then normal hours.
                    if (isOutsideDates) days.Add("0");
                    else if (isSick) days.Add(SickLeaveService.IsMaternity(sick!) ? "ВП" : "ТН");
                    else if (vr != null)
                    {
                        // Leave types not listed here fall back to "ВЧ".
                        var code = vr.LeaveType switch {
                            ElbeDor.Domain.Enums.LeaveType.UnpaidAgreement => "НА",
                            ElbeDor.Domain.Enums.LeaveType.UnpaidMandatory => "ДБ",
                            ElbeDor.Domain.Enums.LeaveType.Mobilization => "ІН",
                            ElbeDor.Domain.Enums.LeaveType.SuspensionContract => "ПП",
                            ElbeDor.Domain.Enums.LeaveType.AnnualAdditional => "ВД",
                            _ => "ВЧ"
                        };
                        days.Add(code);
                    }
                    else if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday) days.Add("В");
                    else
                    {
                        // Hours are 8 times the work rate, with a non-positive rate treated as
                        // 1.0, rounded to one decimal. Example: rate 0.5 gives 4.0, written "4".
                        // Rate 0.33 gives 2.64, rounded to 2.6 and written "2.6" with a dot in any
                        // culture.
                        var rate = emp.WorkRate > 0 ? emp.WorkRate : 1.0m;
                        var hours = Math.Round(8.0m * rate, 1);
                        days.Add(hours % 1 == 0 ? ((int)hours).ToString() : hours.ToString("0.#", CultureInfo.InvariantCulture));
                    }
                }
                result[emp.Id] = days;
            }
            return result;
        }

        /// <summary>
        /// Employees missing from timesheetData are saved with all-blank days and zero worked days.
        /// Norm day counts come from the work calendar and are the same for every employee in the
        /// month.
        /// </summary>
        public async Task SaveTimesheetAsync(int companyId, int year, int month, List<Employee> employees, Dictionary<int, List<string>> timesheetData)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            int daysInMonth = DateTime.DaysInMonth(year, month);
            
            int monthNormDays = WorkCalendarHelper.GetWorkingDaysInMonth(year, month);
            int firstHalfNormDays = WorkCalendarHelper.GetWorkingDaysFirstHalf(year, month);

            foreach (var emp in employees)
            {
                var days = timesheetData.ContainsKey(emp.Id) ? timesheetData[emp.Id] : Enumerable.Repeat("", daysInMonth).ToList();
                string statusString = string.Join(",", days);
                int totalWorkedDays = CalculateWorkedDays(days);
                int workedFirstHalf = SalaryCalculationService.GetWorkedDaysFirstHalf(statusString);

                // Queried with tracking, so edits to an existing row are written by the single
                // SaveChangesAsync at the end, which stores all employees in one call.
                var ep = await db.MonthlyPayrolls.FirstOrDefaultAsync(p => p.CompanyId == companyId && p.EmployeeId == emp.Id && p.Year == year && p.Month == month);
                if (ep == null) 
                {
                    // Tax rates, minimum wage and advance percent are set only when the row is
                    // created; updating an existing row keeps its earlier applied values. The ESV
                    // rate depends on the employee's disability flag.
                    db.MonthlyPayrolls.Add(new MonthlyPayroll { CompanyId = companyId, EmployeeId = emp.Id, Year = year, Month = month, NormDays = monthNormDays, WorkedDays = totalWorkedDays, NormDaysFirstHalf = firstHalfNormDays, WorkedDaysFirstHalf = workedFirstHalf, DailyStatuses = statusString, AppliedPdfoRate = TaxConstants.PdfoRate, AppliedVzRate = TaxConstants.MilitaryTaxRate, AppliedEsvRate = emp.IsDisabled ? TaxConstants.EsvDisabledRate : TaxConstants.EsvRate, AppliedMinWage = TaxConstants.MinWage, AppliedAdvancePercent = TaxConstants.DefaultAdvancePercent });
                }
                else
                {
                    ep.NormDays = monthNormDays; ep.WorkedDays = totalWorkedDays; ep.NormDaysFirstHalf = firstHalfNormDays; ep.WorkedDaysFirstHalf = workedFirstHalf; ep.DailyStatuses = statusString;
                }
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the month's payroll rows untracked, with employee and person loaded.
        /// </summary>
        public async Task<List<MonthlyPayroll>> GetMonthlyPayrollsWithDetailsAsync(int companyId, int year, int month)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            return await db.MonthlyPayrolls.Include(p => p.Employee).ThenInclude(e => e.Person).AsNoTracking()
                .Where(p => p.CompanyId == companyId && p.Year == year && p.Month == month).ToListAsync();
        }

        /// <summary>
        /// Counts a day as worked when it parses as a positive number or, after trimming and
        /// upper-casing, equals "Р". Codes such as "В" or "ТН", "0", blanks and nulls do not count.
        /// Example: ["8","4.5","В","0","Р"] gives 3.
        /// </summary>
        public int CalculateWorkedDays(List<string> days)
        {
            return days.Count(d =>
            {
                var val = d?.Trim().ToUpper();
                if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hrs))
                    return hrs > 0;
                return val == "Р" || val == "8";
            });
        }

        /// <summary>
        /// Sums positive numeric entries and adds 8 for each "Р". For the same example, the total
        /// is 8 + 4.5 + 8 = 20.5.
        /// </summary>
        public decimal CalculateWorkedHours(List<string> days)
        {
            decimal total = 0;
            foreach (var d in days)
            {
                var val = d?.Trim().ToUpper();
                if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hrs) && hrs > 0)
                    total += hrs;
                else if (val == "Р" || val == "8") 
                    total += 8;
            }
            return total;
        }
    }
}
