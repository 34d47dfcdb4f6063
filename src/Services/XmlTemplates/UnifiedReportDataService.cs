using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Data;

namespace ElbeDor.Services.XmlTemplates;

/// <summary>
/// Сервіс підготовки даних для уніфікованої звітності.
/// </summary>
public class UnifiedReportDataService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TaxService _taxService;

    public UnifiedReportDataService(IDbContextFactory<AppDbContext> dbFactory, TaxService taxService)
    {
        _dbFactory = dbFactory;
        _taxService = taxService;
    }

    /// <summary>
    /// Builds the quarter's report from the company's payroll rows, sick leaves, staff and HR
    /// orders. Amounts are taken as paid in the month they are accrued.
    /// </summary>
    public async Task<UnifiedReportDto> BuildQuarterlyReportAsync(int companyId, int year, int quarter)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var company = await db.Companies.AsNoTracking().Include(c => c.Person).FirstAsync(c => c.Id == companyId);
        var report = new UnifiedReportDto
        {
            CompanyId = companyId, CompanyName = company.FullName, TaxId = company.TaxId, Year = year, Quarter = quarter,
            IsFop = company.CompanyType == CompanyType.Fop
        };
        // The office code is the first four-digit group of TaxOffice, as DpsNotificationXmlService
        // reads it; without one the report keeps its default.
        var sti = Regex.Match(company.TaxOffice ?? "", @"\b(\d{4})\b");
        if (sti.Success) report.TaxOfficeCode = sti.Groups[1].Value;

        var months = new[] { report.Month1Number, report.Month2Number, report.Month3Number };
        var qStart = new DateTime(year, report.Month1Number, 1, 0, 0, 0, DateTimeKind.Utc);
        var qEnd = qStart.AddMonths(3).AddDays(-1);
        var payrolls = await db.MonthlyPayrolls.AsNoTracking().Include(p => p.Employee).ThenInclude(e => e!.Person)
            .Where(p => p.CompanyId == companyId && p.Year == year && months.Contains(p.Month)).ToListAsync();
        var employees = await db.Employees.AsNoTracking().Include(e => e.Person)
            .Where(e => e.CompanyId == companyId && e.HasOrder).OrderBy(e => e.Person.LastName).ToListAsync();
        var sickLeaves = await db.SickLeaves.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.StartDate <= qEnd && s.EndDate >= qStart).ToListAsync();
        var orders = await db.GeneratedDocuments.AsNoTracking()
            .Where(d => d.CompanyId == companyId && !d.IsCancelled && (d.Type == DocumentType.HireOrder || d.Type == DocumentType.DismissalOrder)).ToListAsync();
        var cfg = _taxService.GetYearConfig(year);

        foreach (var p in payrolls.OrderBy(p => p.Month).ThenBy(p => p.Employee!.FullName))
        {
            var emp = p.Employee!;
            int mq = p.Month - report.Month1Number + 1, daysInMonth = DateTime.DaysInMonth(year, p.Month);
            var mStart = new DateTime(year, p.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var mEnd = mStart.AddDays(daysInMonth - 1);
            // Rates come from the payroll row; a row saved without them falls back to the year's.
            decimal esvRate = p.AppliedEsvRate > 0 ? p.AppliedEsvRate : emp.IsDisabled ? cfg.EsvDisabledRate : cfg.EsvRate;
            decimal pdfoRate = p.AppliedPdfoRate > 0 ? p.AppliedPdfoRate : cfg.PdfoRate;
            decimal vzRate = p.AppliedVzRate > 0 ? p.AppliedVzRate : cfg.MilitaryTaxRate;
            // The ESV base is the gross capped at 15 minimum wages, as TaxService caps it.
            decimal esvBase = Math.Min(p.GrossSalary, _taxService.GetMinWage(year, p.Month) * 15m);
            decimal vacation = p.VacationPay + p.VacationCompensation, sick = p.SickPayEmployer + p.SickPayPfu;

            UnifiedAnnex1Record Row(int category, decimal income, decimal b, decimal esv) => new()
            {
                MonthInQuarter = mq, CalendarMonth = p.Month, Year = year, TaxId = emp.Person.TaxId, FullName = emp.FullName, EmployeeId = emp.Id,
                CategoryCode = category, AccrualMonth = p.Month, AccrualYear = year, GrossIncome = income, EsvBaseAmount = b, EsvAmount = esv
            };
            // Annex 1: vacation pay (category 10) and sick pay (29) get rows of their own; the pay
            // row (1, or 2 for a disabled employee) keeps the rest of the base and of the
            // contribution, the minimum-wage top-up included, and the day counts.
            var extra = new[] { (Cat: 10, Income: vacation), (Cat: 29, Income: sick) }.Where(x => x.Income > 0).Select(x =>
            {
                var b = Math.Round(x.Income * esvBase / p.GrossSalary, 2, MidpointRounding.AwayFromZero);
                return Row(x.Cat, x.Income, b, Math.Round(b * esvRate / 100m, 2, MidpointRounding.AwayFromZero));
            }).ToList();
            var main = Row(emp.IsDisabled ? 2 : 1, p.GrossSalary - vacation - sick, esvBase - extra.Sum(r => r.EsvBaseAmount), p.Esv + p.EsvDiff - extra.Sum(r => r.EsvAmount));
            main.CalendarDaysInEmployment = CalculateDaysInEmployment(emp, mStart, mEnd, daysInMonth);
            main.CalendarDaysUnpaidLeave = CountDaysWithStatus(p.DailyStatuses, TimesheetCodes.VacationUnpaid) + CountDaysWithStatus(p.DailyStatuses, TimesheetCodes.VacationUnpaidMandatory);
            main.CalendarDaysSickOrVacation = CountSickDaysInMonth(sickLeaves, emp.Id, mStart, mEnd);
            report.Annex1Records.Add(main);
            report.Annex1Records.AddRange(extra);

            // 4DF: income code 101 for pay, 128 for sick pay from the Pension Fund, which takes its
            // own share of the PIT and military levy.
            decimal pitPfu = Math.Round(p.SickPayPfu * pdfoRate / 100m, 2, MidpointRounding.AwayFromZero);
            decimal vzPfu = Math.Round(p.SickPayPfu * vzRate / 100m, 2, MidpointRounding.AwayFromZero);
            foreach (var (code, income, pit, vz) in new[] { ("101", p.GrossSalary - p.SickPayPfu, p.Pdfo - pitPfu, p.Vz - vzPfu), ("128", p.SickPayPfu, pitPfu, vzPfu) }.Where(x => x.Item2 > 0))
                report.Annex4DfRecords.Add(new UnifiedAnnex4DfRecord
                {
                    MonthInQuarter = mq, CalendarMonth = p.Month, Year = year, TaxId = emp.Person.TaxId, FullName = emp.FullName, EmployeeId = emp.Id,
                    IncomeCode = code, IncomeAccrued = income, IncomePaid = income, PitAccrued = pit, PitPaid = pit, MilitaryTaxAccrued = vz, MilitaryTaxPaid = vz,
                    HireDateInMonth = emp.HireDate >= mStart && emp.HireDate <= mEnd ? emp.HireDate : null,
                    DismissalDateInMonth = emp.HasDismissalOrder && emp.DismissalDate >= mStart && emp.DismissalDate <= mEnd ? emp.DismissalDate : null
                });
        }

        var form = report.MainForm;
        form.TotalGrossIncome = payrolls.Sum(p => p.GrossSalary);
        form.TotalEsvBase = report.Annex1Records.Sum(r => r.EsvBaseAmount);
        form.TotalEsvAccrued = payrolls.Sum(p => p.Esv);
        form.TotalEsvDiff = payrolls.Sum(p => p.EsvDiff);
        form.TotalPitAccrued = payrolls.Sum(p => p.Pdfo);
        form.TotalMilitaryTaxAccrued = payrolls.Sum(p => p.Vz);
        // Staff employed on any day of the quarter; the average weighs each by the days employed.
        int qDays = (qEnd - qStart).Days + 1;
        var staff = employees.Select(e => (Emp: e, Days: CalculateDaysInEmployment(e, qStart, qEnd, qDays))).Where(x => x.Days > 0).ToList();
        form.TotalStaffCount = staff.Count;
        form.AverageStaffCount = (int)Math.Round(staff.Sum(x => x.Days) / (decimal)qDays, MidpointRounding.AwayFromZero);
        form.FemaleCount = staff.Count(x => x.Emp.Person.Gender == Gender.Female);
        form.DisabledCount = staff.Count(x => x.Emp.IsDisabled);

        // Annex 5: hires and dismissals inside the quarter with the order behind them, the
        // dismissal order when both fall in the quarter.
        foreach (var e in employees)
        {
            bool hired = e.HireDate >= qStart && e.HireDate <= qEnd;
            bool dismissed = e.HasDismissalOrder && e.DismissalDate >= qStart && e.DismissalDate <= qEnd;
            if (!hired && !dismissed) continue;
            var order = orders.Where(d => d.EmployeeId == e.Id && d.Type == (dismissed ? DocumentType.DismissalOrder : DocumentType.HireOrder)).MaxBy(d => d.CreatedAt);
            report.Annex5Records.Add(new UnifiedAnnex5Record
            {
                TaxId = e.Person.TaxId, FullName = e.FullName, EmployeeId = e.Id, CategoryCode = e.IsDisabled ? 2 : 1,
                Position = e.Position, ProfessionCode = e.ProfessionCode ?? "", OrderNumber = order?.DocumentNumber ?? "",
                OrderDate = order?.CreatedAt ?? (dismissed ? null : e.OrderDate),
                HireDate = hired ? e.HireDate : null,
                DismissalDate = dismissed ? e.DismissalDate : null,
                DismissalReasonText = dismissed ? order?.DismissalReasonText ?? DismissalReasons.All.FirstOrDefault(r => r.Id == e.DismissalReason)?.ReasonText : null
            });
        }

        return report;
    }

    /// <summary>
    /// Counts employed calendar days in the month, both ends inclusive. For a hire on the 10th of a
    /// 30-day month with no dismissal, this gives 30 - 10 + 1 = 21.
    /// </summary>
    private static int CalculateDaysInEmployment(Employee emp, DateTime mStart, DateTime mEnd, int totalDaysInMonth)
    {
        if (!emp.HireDate.HasValue)
            return totalDaysInMonth; // fallback if hire date is unknown

        var daysEmpStart = emp.HireDate.Value > mStart ? emp.HireDate.Value : mStart;
        // A dismissal date counts only when a dismissal order exists; otherwise employment runs to
        // the month end.
        var daysEmpEnd = emp.HasDismissalOrder && emp.DismissalDate.HasValue && emp.DismissalDate.Value < mEnd ? emp.DismissalDate.Value : mEnd;

        if (daysEmpStart > daysEmpEnd)
        {
            return 0; // not employed this month
        }

        return (daysEmpEnd - daysEmpStart).Days + 1;
    }

    private static int CountDaysWithStatus(string? dailyStatuses, string targetStatus)
    {
        if (string.IsNullOrWhiteSpace(dailyStatuses))
            return 0;

        // Statuses are comma-separated, and matching trims spaces and ignores case, so " Л" and
        // "л" both match "Л".
        return dailyStatuses.Split(',').Count(s => s.Trim().Equals(targetStatus, StringComparison.OrdinalIgnoreCase));
    }

    private static int CountSickDaysInMonth(List<SickLeave> sickLeaves, int empId, DateTime mStart, DateTime mEnd)
    {
        int sickDays = 0;

        // Each leave is clipped to the month and counted inclusively. Overlapping leaves are each
        // counted, so the total can exceed the days in the month.
        foreach (var sl in sickLeaves.Where(s => s.EmployeeId == empId))
        {
            var start = sl.StartDate < mStart ? mStart : sl.StartDate;
            var end = sl.EndDate > mEnd ? mEnd : sl.EndDate;

            if (start <= end)
            {
                sickDays += (end - start).Days + 1;
            }
        }

        return sickDays;
    }
}
