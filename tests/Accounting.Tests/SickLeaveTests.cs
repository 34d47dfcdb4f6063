using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Services;

namespace ElbeDor.Tests;

[Collection("App")]
public class SickLeaveTests(AppFixture app)
{
    [Fact]
    public async Task Sick_leave_is_calculated_saved_printed_for_the_pension_fund_edited_and_deleted()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        await VacationTests.HireWithHistoryAsync(app, company, "Шевченко");

        await using var ctx = app.Render();
        var cut = ctx.Render<VacationsSickLeavesPage>();
        await HrKit.ClickAsync(cut, "е-Лікарняні (ПФУ)");
        await HrKit.ClickAsync(cut, "Оформити лікарняний");
        await HrKit.SetAsync(cut, "[placeholder='Наприклад: 1234567-890123-1']", "2025123-456789-1");
        await HrKit.SetAsync(cut, ".app-modal-dialog input[type=date] >> 0", "2025-12-01");
        await HrKit.SetAsync(cut, ".app-modal-dialog input[type=date] >> 1", "2025-12-10");
        // June–November: 126 000 over 183 days = 688.52 a day; 5 days paid by the employer, 5 by the fund.
        cut.WaitForAssertion(() => Assert.Contains(PayrollKit.Flat("3 442,60"), PayrollKit.Flat(cut.Find(".app-modal-dialog").TextContent)), PayrollKit.Wait);
        await HrKit.ClickAsync(cut, "Оформити лікарняний", ".app-modal-footer");
        var sickLeaves = app.Get<SickLeaveService>();
        SickLeave? Saved() => HrKit.Sync(() => sickLeaves.GetSickLeavesAsync(company.Id)).SingleOrDefault();
        cut.WaitForAssertion(() => Assert.Equal((10, 5, 5, 688.52m, 6885.20m), (Saved()!.TotalDays, Saved()!.EmployerDays, Saved()!.PfuDays,
            Saved()!.AverageDailySalary, Saved()!.TotalAmount)), PayrollKit.Wait);

        var pdf = string.Concat(PayrollKit.PdfPages(await PayrollKit.OpenedAsync(cut, "Заявка-розрахунок до ПФУ (PDF)")));
        foreach (var s in new[] { "Шевченко Олена Петрівна", "2025123-456789-1", "з 01.12.2025 по 10.12.2025 (10 к.д.)", "Роботодавець (перші 5 днів) 5 688,52 3 442,60",
                     "Пенсійний фонд України 5 688,52 3 442,60", "РАЗОМ: 10 — 6 885,20" })
            Assert.Contains(PayrollKit.Flat(s), pdf);

        // Seniority under three years pays 50 %.
        await HrKit.ClickAsync(cut, "Редагувати");
        await HrKit.SetAsync(cut, ".app-modal-dialog select >> 1", "50");
        await HrKit.ClickAsync(cut, "Зберегти зміни");
        cut.WaitForAssertion(() => Assert.Equal((344.26m, 3442.60m), (Saved()!.AverageDailySalary, Saved()!.TotalAmount)), PayrollKit.Wait);

        await HrKit.ClickAsync(cut, "Видалити");
        await HrKit.ClickAsync(cut, "Так, видалити", ".app-modal-dialog");
        cut.WaitForAssertion(() => Assert.Null(Saved()), PayrollKit.Wait);
    }

    [Fact]
    public async Task Days_are_split_between_employer_and_fund_and_the_daily_rate_is_scaled_and_capped()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // No earnings on record: the daily rate comes from the salary, 21 000 / 30.44 = 689.88.
        var emp = await PayrollKit.HireAsync(app, company, "Мельник", 21000, new(2025, 6, 1));
        var service = app.Get<SickLeaveService>();
        var cases = new (string Name, DateTime From, DateTime To, decimal Percent, bool Short, string Description, (int, int, int, decimal, decimal, decimal) Expected)[]
        {
            ("three days, employer only", new(2025, 12, 1), new(2025, 12, 3), 100, false, "", (3, 3, 0, 689.88m, 2069.64m, 0m)),
            ("twelve days at 60 %", new(2025, 12, 1), new(2025, 12, 12), 60, false, "", (12, 5, 7, 413.93m, 2069.65m, 2897.51m)),
            ("maternity, all by the fund at 100 %", new(2025, 12, 1), new(2026, 4, 5), 50, false, "Вагітність та пологи", (126, 0, 126, 689.88m, 0m, 86924.88m)),
            ("under 6 months: one minimum wage 8 000 / 30.44", new(2025, 12, 1), new(2025, 12, 5), 100, true, "", (5, 5, 0, 262.81m, 1314.05m, 0m)),
            ("end before start: one day", new(2025, 12, 5), new(2025, 12, 1), 100, false, "", (1, 1, 0, 689.88m, 689.88m, 0m)),
        };
        var failures = new List<string>();
        foreach (var c in cases)
        {
            var s = new SickLeave { CompanyId = company.Id, EmployeeId = emp.Id, StartDate = c.From, EndDate = c.To, SeniorityPercent = c.Percent,
                HasSeniorityLessThan6Months = c.Short, Description = c.Description };
            await service.CalculateSickLeaveAmountsAsync(s);
            var got = (s.TotalDays, s.EmployerDays, s.PfuDays, s.AverageDailySalary, s.EmployerAmount, s.PfuAmount);
            if (got != c.Expected) failures.Add($"{c.Name}: {got}");
        }
        Assert.Empty(failures);
    }
}
