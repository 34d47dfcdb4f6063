using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Tests;

[Collection("App")]
public class VacationTests(AppFixture app)
{
    /// <summary>Earnings of June–November 2025 entered as opening salary history.</summary>
    internal static async Task<Employee> HireWithHistoryAsync(AppFixture app, Company company, string lastName)
    {
        // Hired 1 June 2025, so June–November 2025 are full months of history.
        var emp = await PayrollKit.HireAsync(app, company, lastName, 21000, new(2025, 6, 1));
        // Range(6, 6) is months 6–11. 30+31+31+30+31+30 = 183 days and 6 × 21 000 = 126 000.
        await app.Get<OpeningBalanceService>().SaveEmployeeSalaryHistoryAsync(company.Id, emp.Id, Enumerable.Range(6, 6)
            .Select(m => new EmployeeSalaryHistory { Year = 2025, Month = m, CalendarDays = DateTime.DaysInMonth(2025, m), GrossSalary = 21000 }).ToList());
        return emp;
    }

    [Fact]
    public async Task Vacation_is_calculated_from_the_application_printed_approved_and_deleted()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var emp = await HireWithHistoryAsync(app, company, "Шевченко");

        // The application, made in the registry with its own start date and length.
        await using var ctx = app.Render();
        var hr = ctx.Render<HrDocumentsPage>();
        // The registry has loaded once the hire order made when hiring is listed.
        hr.WaitForAssertion(() => Assert.Contains("HireOrder", hr.Markup), PayrollKit.Wait);
        await HrKit.ClickAsync(hr, "Створити документ");
        HrKit.WaitForNotes(hr, "Прийняття на посаду працівника");
        // Focusing the search box opens the employee list.
        await hr.InvokeAsync(() => hr.Find("[placeholder^='Введіть ПІБ або РНОКПП']").Focus());
        await HrKit.ClickAsync(hr, "Шевченко Олена Петрівна");
        HrKit.WaitForNotes(hr, "Прийняття на посаду Бухгалтер");
        await hr.InvokeAsync(() => hr.Find("[placeholder^='Почніть пошук або оберіть тип']").Focus());
        await HrKit.ClickAsync(hr, "Заява про надання щорічної відпустки");
        HrKit.WaitForNotes(hr, "Графік відпусток");
        await HrKit.SetAsync(hr, ".app-modal-dialog input[type=date] >> 1", "2025-12-22");
        await HrKit.SetAsync(hr, ".app-modal-dialog input[type=number]", "10");
        await HrKit.ClickAsync(hr, "Зберегти документ");
        var docs = app.Get<DocumentRegistryService>();
        GeneratedDocument? Application() => HrKit.Sync(() => docs.GetDocumentsAsync(company.Id, type: DocumentType.VacationApplication)).SingleOrDefault();
        // The application is saved with the start date and length typed in.
        hr.WaitForAssertion(() => Assert.Equal((new DateTime(2025, 12, 22), 10), (Application()!.EffectiveDate!.Value.Date, Application()!.DurationDays)), PayrollKit.Wait);

        // June–November: 126 000 over 183 days = 688.52 a day, 10 days = 6 885.20.
        var cut = ctx.Render<VacationsSickLeavesPage>();
        await HrKit.ClickAsync(cut, "Нарахувати / Оформити за документом");
        await HrKit.SetAsync(cut, ".app-modal-dialog select", Application()!.Id.ToString());
        cut.WaitForAssertion(() => Assert.Contains("688,52", cut.Markup), PayrollKit.Wait);
        // 22 December plus 10 calendar days, counting both ends, ends on 31 December.
        Assert.Equal(["2025-12-22", "2025-12-31"], cut.FindAll(".app-modal-dialog input[type=date]").Select(i => i.GetAttribute("value")));
        var pdf = string.Concat(PayrollKit.PdfPages(await PayrollKit.OpenedAsync(cut, "Друк довідки-розрахунку (PDF)")));
        foreach (var s in new[] { "Шевченко Олена Петрівна", "з 22.12.2025 по 31.12.2025 (10 к.д.)", "РАЗОМ: 183 0 183 126 000,00", "688,52", "6 885,20 грн" })
            Assert.Contains(PayrollKit.Flat(s), pdf);
        await HrKit.ClickAsync(cut, "Затвердити розрахунок");
        var vacations = app.Get<VacationCalculationService>();
        VacationSchedule? Saved() => HrKit.Sync(() => vacations.GetVacationsAsync(company.Id)).SingleOrDefault();
        // Approving the calculation leaves it Calculated. Only an order moves it to Approved.
        cut.WaitForAssertion(() => Assert.Equal((6885.20m, VacationStatus.Calculated), (Saved()!.TotalAmount, Saved()!.Status)), PayrollKit.Wait);

        // The order takes the calculation (approved by order); deleting the order gives it back.
        var order = await docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, DocumentType.VacationOrder, "Наказ", "1-В", docDate: new(2025, 12, 19));
        Assert.Equal((VacationStatus.Approved, order.Id, "1-В"), (Saved()!.Status, Saved()!.OrderDocumentId, Saved()!.OrderNumber));
        await docs.DeleteDocumentAsync(order.Id);
        Assert.Equal((VacationStatus.Calculated, null, null), (Saved()!.Status, Saved()!.OrderDocumentId, Saved()!.OrderNumber));
        // It leaves another order's interval under the same number alone.
        var mobilization = await docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, DocumentType.MobilizationOrder, "Наказ", "1-В", docDate: new(2025, 12, 19));
        // Saving and deleting a vacation order numbered "1-В" must not release the mobilization
        // leave.
        await docs.DeleteDocumentAsync((await docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, DocumentType.VacationOrder, "Наказ", "1-В", docDate: new(2025, 12, 19))).Id);
        Assert.Equal((VacationStatus.Approved, mobilization.Id), HrKit.Sync(() => vacations.GetVacationsAsync(company.Id)).Where(v => v.LeaveType == LeaveType.Mobilization).Select(v => (v.Status, v.OrderDocumentId)).Single());
        // Removing it leaves one vacation again, as Saved()'s SingleOrDefault needs.
        await docs.DeleteDocumentAsync(mobilization.Id);

        // Re-rendered so the list reflects the state after the orders.
        cut = ctx.Render<VacationsSickLeavesPage>();
        await HrKit.ClickAsync(cut, "Видалити розрахунок");
        await HrKit.ClickAsync(cut, "Так, видалити", ".app-modal-dialog");
        cut.WaitForAssertion(() => Assert.Null(Saved()), PayrollKit.Wait);
    }

    [Fact]
    public async Task Balance_and_average_follow_the_accrual_exclusion_and_period_rules()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // Hired 15 June 2025 and dismissed 14 June 2026, one day short of a full year.
        var emp = await PayrollKit.HireAsync(app, company, "Мельник", 20000, new(2025, 6, 15), dismissed: new(2026, 6, 14));
        var vacations = app.Get<VacationCalculationService>();
        foreach (var (type, from, to, status) in new[]
                 {
                     (LeaveType.UnpaidAgreement, new DateTime(2025, 10, 1), new DateTime(2025, 10, 31), VacationStatus.Approved),
                     (LeaveType.AnnualPaid, new DateTime(2026, 2, 2), new DateTime(2026, 2, 6), VacationStatus.Approved),
                     (LeaveType.AnnualPaid, new DateTime(2026, 3, 2), new DateTime(2026, 3, 11), VacationStatus.Cancelled),
                 })
            await vacations.SaveVacationAsync(new VacationSchedule
            {
                CompanyId = company.Id, EmployeeId = emp.Id, LeaveType = type, StartDate = from, EndDate = to,
                DaysCount = (to - from).Days + 1, Year = from.Year, Status = status,
            });
        // Days used before the program are added to the used total.
        await app.Get<OpeningBalanceService>().SaveEmployeeVacationBalancesAsync(company.Id, [new EmployeeVacationBalanceItem { EmployeeId = emp.Id, PriorUsedDays = 3 }]);

        // 11 whole months to the dismissal (the 14th is before the 15th) give 22 days, less 31 unpaid days × 24/365
        // (2.04) = 20; used: 5 annual + 3 before the program (the cancelled leave does not count).
        Assert.Equal((20, 8, 12), await vacations.GetVacationBalanceAsync(emp.Id));

        // Hired on the 15th, so the period starts with July; September has no earnings and is left out.
        await app.Get<OpeningBalanceService>().SaveEmployeeSalaryHistoryAsync(company.Id, emp.Id,
        [
            new EmployeeSalaryHistory { Year = 2025, Month = 7, CalendarDays = 31, GrossSalary = 20000 },
            new EmployeeSalaryHistory { Year = 2025, Month = 8, CalendarDays = 31, GrossSalary = 20000 },
            new EmployeeSalaryHistory { Year = 2025, Month = 10, CalendarDays = 31, GrossSalary = 10000 },
        ]);
        // A 10-day leave starting 1 December takes July–November.
        var breakdown = await vacations.GetVacationCalculationBreakdownAsync(emp.Id, new(2025, 12, 1), 10);
        Assert.Equal([(7, 0), (8, 0), (9, 30), (10, 0), (11, 30)], breakdown.Months.Select(m => (m.Month, m.ExcludedDays)));
        // July, August and October: 31 × 3 = 93 days. 50 000 / 93 = 537.63 a day, and × 10 = 5
        // 376.30.
        Assert.Equal((93, 50000m, 537.63m, 5376.30m), (breakdown.TotalCalculatedDays, breakdown.TotalEarnings, breakdown.AverageDailySalary, breakdown.TotalVacationPay));

        // Less than a full month worked: the salary × 12 over the days of the year.
        var first = await vacations.GetVacationCalculationBreakdownAsync(emp.Id, new(2025, 7, 10), 10);
        // 20 000 × 12 / 365 = 657.53 a day, and × 10 = 6 575.30.
        Assert.Equal((657.53m, 6575.30m), (first.AverageDailySalary, first.TotalVacationPay));
    }
}
