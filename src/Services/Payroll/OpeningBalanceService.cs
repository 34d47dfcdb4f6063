/*
 * Reads and saves the figures a company carries over when it starts using this system: a
 * transition date with prior year-to-date income and tax, vacation days each employee already
 * used, and monthly gross salary history. Each method opens its own short-lived context from the
 * factory, so no state is shared between calls. Read methods fill gaps with defaults, and save
 * methods insert when no row matches the key and otherwise copy selected fields.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services.Payroll;

public class OpeningBalanceService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public OpeningBalanceService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns the stored row untracked, or an unsaved one dated the first of the current month
    /// when the company has none.
    /// </summary>
    public async Task<CompanyOpeningBalance> GetCompanyOpeningBalanceAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        var balance = await db.CompanyOpeningBalances.AsNoTracking().FirstOrDefaultAsync(x => x.CompanyId == companyId).ConfigureAwait(false);
        if (balance == null)
        {
            balance = new CompanyOpeningBalance { CompanyId = companyId, TransitionDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        }
        return balance;
    }

    public async Task SaveCompanyOpeningBalanceAsync(CompanyOpeningBalance balance)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        var existing = await db.CompanyOpeningBalances.FirstOrDefaultAsync(x => x.CompanyId == balance.CompanyId).ConfigureAwait(false);
        if (existing == null)
        {
            db.CompanyOpeningBalances.Add(balance);
        }
        else
        {
            // Only these three fields are copied onto the tracked row; other values on the passed
            // object are ignored on update.
            existing.TransitionDate = balance.TransitionDate;
            existing.PriorIncomeYearToDate = balance.PriorIncomeYearToDate;
            existing.PriorTaxPaidYearToDate = balance.PriorTaxPaidYearToDate;
        }
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a row for each employee of the company with HasOrder set; employees without a hire
    /// date are skipped.
    /// </summary>
    public async Task<List<EmployeeVacationBalanceItem>> GetEmployeeVacationBalancesAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        var employees = await db.Employees.AsNoTracking().Include(e => e.Person).Where(e => e.CompanyId == companyId && e.HasOrder).ToListAsync().ConfigureAwait(false);
        var existingBalances = await db.EmployeeOpeningBalances.AsNoTracking().Where(b => b.CompanyId == companyId).ToListAsync().ConfigureAwait(false);

        var result = new List<EmployeeVacationBalanceItem>();
        foreach (var emp in employees)
        {
            if (emp.HireDate == null)
                continue;

            var calcDate = emp.DismissalDate ?? DateTime.Today;
            // Whole months between hire and dismissal or today: hired 2023-03-15, calculated
            // 2024-05-10 gives 17 − 3 = 14, minus one because day 10 < 15, so 13 months and 26
            // earned days.
            var monthsTotal = (calcDate.Year - emp.HireDate.Value.Year) * 12 + calcDate.Month;
            var monthsBusy = emp.HireDate.Value.Month;
            var monthsWorked = monthsTotal - monthsBusy;
            if (calcDate.Day < emp.HireDate.Value.Day)
                monthsWorked--;
            if (monthsWorked < 0)
                monthsWorked = 0;

            var earnedDays = monthsWorked * 2;

            var saved = existingBalances.FirstOrDefault(b => b.EmployeeId == emp.Id);
            var priorUsed = saved?.PriorUsedVacationDays ?? 0;

            // Sums days of every non-cancelled vacation record, with one query per employee.
            var usedDays = await db.VacationSchedules
                .Where(v => v.EmployeeId == emp.Id && v.Status != ElbeDor.Domain.Enums.VacationStatus.Cancelled)
                .SumAsync(v => (int?)v.DaysCount ?? 0).ConfigureAwait(false);

            var finalRegistered = usedDays;

            // Earned minus days used before the transition and days recorded here, floored at
            // zero; e.g. 26 − 5 − 10 = 11.
            var remainingDays = Math.Max(0, earnedDays - priorUsed - finalRegistered);

            result.Add(new EmployeeVacationBalanceItem
            {
                EmployeeId = emp.Id,
                FullName = emp.FullName,
                Position = emp.Position ?? "—",
                HireDate = emp.HireDate.Value,
                EarnedDays = earnedDays,
                PriorUsedDays = priorUsed,
                RegisteredInElbeDor = finalRegistered,
                RemainingDays = remainingDays
            });
        }

        return result;
    }

    /// <summary>
    /// Stores only PriorUsedDays per item, keyed by company and employee; the computed fields are
    /// not saved. All changes go out in one SaveChanges call.
    /// </summary>
    public async Task SaveEmployeeVacationBalancesAsync(int companyId, List<EmployeeVacationBalanceItem> items)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        foreach (var item in items)
        {
            var entity = await db.EmployeeOpeningBalances.FirstOrDefaultAsync(b => b.CompanyId == companyId && b.EmployeeId == item.EmployeeId).ConfigureAwait(false);
            if (entity == null)
            {
                db.EmployeeOpeningBalances.Add(new EmployeeOpeningBalance
                {
                    CompanyId = companyId,
                    EmployeeId = item.EmployeeId,
                    PriorUsedVacationDays = item.PriorUsedDays
                });
            }
            else
            {
                entity.PriorUsedVacationDays = item.PriorUsedDays;
            }
        }
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns exactly 12 rows for the year before the transition month, using stored rows where
    /// year and month match and unsaved zero-salary rows otherwise; transition 2024-03-20 gives
    /// March 2023 through February 2024.
    /// </summary>
    public async Task<List<EmployeeSalaryHistory>> GetEmployeeSalaryHistoryAsync(int companyId, int employeeId, DateTime transitionDate)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        var history = await db.EmployeeSalaryHistories.AsNoTracking()
            .Where(h => h.CompanyId == companyId && h.EmployeeId == employeeId)
            .ToListAsync().ConfigureAwait(false);

        var result = new List<EmployeeSalaryHistory>();
        var startMonth = new DateTime(transitionDate.Year, transitionDate.Month, 1).AddMonths(-12);
        for (int i = 0; i < 12; i++)
        {
            var monthDate = startMonth.AddMonths(i);
            var found = history.FirstOrDefault(h => h.Year == monthDate.Year && h.Month == monthDate.Month);
            if (found != null)
            {
                result.Add(found);
            }
            else
            {
                result.Add(new EmployeeSalaryHistory
                {
                    CompanyId = companyId,
                    EmployeeId = employeeId,
                    Year = monthDate.Year,
                    Month = monthDate.Month,
                    CalendarDays = DateTime.DaysInMonth(monthDate.Year, monthDate.Month),
                    GrossSalary = 0
                });
            }
        }
        return result;
    }

    public async Task SaveEmployeeSalaryHistoryAsync(int companyId, int employeeId, List<EmployeeSalaryHistory> items)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        foreach (var item in items)
        {
            var existing = await db.EmployeeSalaryHistories.FirstOrDefaultAsync(h => h.EmployeeId == employeeId && h.Year == item.Year && h.Month == item.Month).ConfigureAwait(false);
            // Unmatched items get company and employee set and are attached themselves, so the
            // caller's objects change; matched rows take only gross salary and calendar days.
            if (existing == null)
            {
                item.CompanyId = companyId;
                item.EmployeeId = employeeId;
                db.EmployeeSalaryHistories.Add(item);
            }
            else
            {
                existing.GrossSalary = item.GrossSalary;
                existing.CalendarDays = item.CalendarDays;
            }
        }
        await db.SaveChangesAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// GetEmployeeVacationBalancesAsync fills every field, while SaveEmployeeVacationBalancesAsync
/// reads only EmployeeId and PriorUsedDays.
/// </summary>
public class EmployeeVacationBalanceItem
{
    public int EmployeeId { get; set; }
    public string FullName { get; set; } = "";
    public string Position { get; set; } = "";
    public DateTime HireDate { get; set; }
    public int EarnedDays { get; set; }
    public int PriorUsedDays { get; set; }
    public int RegisteredInElbeDor { get; set; }
    public int RemainingDays { get; set; }
}
