/*
 * Checks opening balances in two ways. The first test fills the settings tab's three sub-tabs
 * through the rendered component: the transition date with prior income and tax, used vacation
 * days, and twelve months of salary history. It then reads each value back through
 * OpeningBalanceService. The second test saves the balances straight through the service and
 * checks that vacation compensation on dismissal is built from them. Each test signs up and
 * creates its own company first.
 */
using ElbeDor.Components.Features.Settings;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Tests;

[Collection("App")]
public class OpeningBalanceTests(AppFixture app)
{
    [Fact]
    public async Task Opening_income_vacation_days_and_salary_history_are_entered_on_the_settings_tab()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        // Hired on 1 July 2025, so the history months January to June 2025 fall before the hire
        // date.
        var emp = await PayrollKit.HireAsync(app, company, "Гнатюк", 20000, new(2025, 7, 1));

        await using var ctx = app.Render();
        var cut = ctx.Render<OpeningBalancesTab>();
        // The tab loads asynchronously, and Find throws when nothing matches, so this waits until
        // a date input exists before any Change.
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("input[type=date]")), PayrollKit.Wait);
        await cut.InvokeAsync(() => cut.Find("input[type=date]").Change("2026-01-01"));
        // The number inputs are taken by position: index 0 feeds PriorIncomeYearToDate and index 1
        // feeds PriorTaxPaidYearToDate, as the assertion below pairs them.
        await cut.InvokeAsync(() => cut.FindAll("input[type=number]")[0].Change("250000"));
        await cut.InvokeAsync(() => cut.FindAll("input[type=number]")[1].Change("12500.50"));
        await PayrollKit.ClickAsync(cut, "Зберегти налаштування ФОП");

        await PayrollKit.ClickAsync(cut, "2. Залишки відпусток");
        cut.WaitForAssertion(() => cut.Find("tbody input[type=number]"), PayrollKit.Wait);
        await cut.InvokeAsync(() => cut.Find("tbody input[type=number]").Change("6"));
        await PayrollKit.ClickAsync(cut, "Зберегти залишки відпусток");

        // History: the twelve months before the transition, filled from the salary, December corrected by hand.
        await PayrollKit.ClickAsync(cut, "3. Доходи для середньої ЗП (12 міс)");
        // A lowercase fragment of the surname is enough to bring up the autocomplete entry clicked
        // next.
        await cut.InvokeAsync(() => cut.Find("input[placeholder='Пошук працівника за ПІБ...']").Input("гнат"));
        cut.WaitForAssertion(() => cut.Find("button.autocomplete-item"), PayrollKit.Wait);
        await cut.InvokeAsync(() => cut.Find("button.autocomplete-item").Click());
        // Twelve inputs with step 0.01 are one salary row per month; waiting for all twelve means
        // the employee's history has loaded.
        cut.WaitForAssertion(() => Assert.Equal(12, cut.FindAll("tbody input[step='0.01']").Count), PayrollKit.Wait);
        await PayrollKit.ClickAsync(cut, "Автозаповнити за окладом (12 міс)");
        // [^1] is the last row, December 2025, which becomes history[11] below.
        await cut.InvokeAsync(() => cut.FindAll("tbody input[step='0.01']")[^1].Change("25000"));
        await PayrollKit.ClickAsync(cut, "Зберегти історію доходу");

        var balances = app.Get<OpeningBalanceService>();
        // Polled, because the save can finish after its click returns; an Id above zero on every
        // row means each one was stored.
        var history = await PayrollKit.EventuallyAsync(() => balances.GetEmployeeSalaryHistoryAsync(company.Id, emp.Id, new(2026, 1, 1)),
            history => Assert.All(history, h => Assert.True(h.Id > 0)));
        var opening = await balances.GetCompanyOpeningBalanceAsync(company.Id);
        // Only the date part is compared, so any time of day stored with the transition date does
        // not matter.
        Assert.Equal((new DateTime(2026, 1, 1), 250000m, 12500.50m), (opening.TransitionDate.Date, opening.PriorIncomeYearToDate, opening.PriorTaxPaidYearToDate));
        Assert.Equal(6, (await balances.GetEmployeeVacationBalancesAsync(company.Id)).Single().PriorUsedDays);
        // Autofill also writes the 20 000 salary into months before the hire; January 2025 has 31
        // calendar days.
        Assert.Equal((2025, 1, 31, 20000m), (history[0].Year, history[0].Month, history[0].CalendarDays, history[0].GrossSalary));
        Assert.Equal((2025, 12, 25000m), (history[11].Year, history[11].Month, history[11].GrossSalary));
        // Eleven months at 20 000 plus December's 25 000 gives 245 000.
        Assert.Equal(245000m, history.Sum(h => h.GrossSalary));
    }

    [Fact]
    public async Task Dismissal_compensation_pays_the_days_left_after_the_opening_used_days_at_the_opening_average_salary()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // Dismissed on 13 March 2026, so March's calculation includes compensation for unused
        // vacation.
        var emp = await PayrollKit.HireAsync(app, company, "Гнатюк", 15000, new(2025, 7, 1), dismissed: new(2026, 3, 13));
        var balances = app.Get<OpeningBalanceService>();
        await balances.SaveEmployeeVacationBalancesAsync(company.Id, [new EmployeeVacationBalanceItem { EmployeeId = emp.Id, PriorUsedDays = 6 }]);
        var history = await balances.GetEmployeeSalaryHistoryAsync(company.Id, emp.Id, new(2026, 1, 1));
        // All twelve rows get 15 000, including the six months before the hire, so the expected
        // average depends on the service skipping those months.
        history.ForEach(h => h.GrossSalary = 15000);
        await balances.SaveEmployeeSalaryHistoryAsync(company.Id, emp.Id, history);

        // 8 full months from 1 July to 13 March earn 16 days, 6 were used before the program: 10 are left.
        Assert.Equal((16, 6, 10), (await balances.GetEmployeeVacationBalancesAsync(company.Id)).Select(b => (b.EarnedDays, b.PriorUsedDays, b.RemainingDays)).Single());
        // The average day comes from July–December's history (90 000 over 184 days = 489.13); the months before hire and
        // January–February with nothing recorded are left out.
        var payroll = await app.Get<SalaryCalculationService>().CalculateEmployeeMonthAsync(company.Id, emp.Id, 2026, 3);
        // 90 000 / 184 = 489.1304…, so the daily rate is rounded to 489.13 before multiplying: 10
        // × 489.13 = 4 891.30.
        Assert.Equal(10 * 489.13m, payroll.VacationCompensation);
    }
}
