/*
 * Tests period closing: a lock date stored on the company, checked by services before they write.
 * The first test drives PeriodClosingPage. It runs an audit with a remark, opens the confirmation
 * dialog, backs out, closes anyway, and sees a Z-report save refused. It then unlocks, categorises
 * the payment, and locks again without the dialog. The second test sets the lock through
 * PeriodClosingService and checks which Z-report and timesheet writes are refused on or before
 * that date and which pass after it. Both tests share the helpers that save one Z-report and read
 * the stored lock date.
 */
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Tests;

[Collection("App")]
public class PeriodClosingTests(AppFixture app)
{
    /// <summary>
    /// Upper bound for each WaitForAssertion on the page.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// FiscalNumber is the date's month and day, so reports on different days of a year get
    /// different numbers.
    /// </summary>
    private Task SaveZAsync(int companyId, DateTime date) => app.Get<ZReportService>().SaveZReportsAsync(new()
        { new ZReport { CompanyId = companyId, FiscalNumber = date.ToString("MMdd"), ReportDate = date, CashAmount = 100, TotalAmount = 100 } });

    /// <summary>
    /// Reads the lock date from storage through CompanyService, not from the page; the
    /// null-forgiving operator assumes the company exists.
    /// </summary>
    private async Task<DateTime?> LockDateAsync(int companyId) => (await app.Get<CompanyService>().GetCompanyByIdAsync(companyId))!.PeriodLockDate;

    [Fact]
    public async Task Period_closing_audits_locks_with_and_without_remarks_and_unlocks()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        // Dates use the current year; the February transaction lies inside the quarter that ends
        // 31 March.
        int year = DateTime.Today.Year;
        var bank = app.Get<BankStatementService>();
        // No category is set, so the quarter's audit finds one uncategorised payment.
        await bank.SaveTransactionsAsync(new() { new BankTransaction { CompanyId = company.Id, TransactionDate = new DateTime(year, 2, 3), Amount = 700, Purpose = "Оплата за послуги" } });

        await using var ctx = app.Render();
        var page = ctx.Render<PeriodClosingPage>();
        // Clicks the first button whose text contains the given text. It does not wait, and First
        // throws if no button matches, so each call comes after a WaitForAssertion or a click that
        // has already rendered the button.
        Task Click(string text) => page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains(text)).ClickAsync(new()));
        // Waits for the page's first load before choosing the quarter.
        page.WaitForAssertion(() => Assert.Contains("Оберіть період", page.Markup), Wait);
        await Click("I Кв (31.03)");
        page.WaitForAssertion(() => Assert.Contains("1 без статті", page.Markup), Wait);

        // The uncategorised payment is a remark: the owner may go back, or close anyway.
        await Click("Зафіксувати та закрити період до 31.03");
        page.WaitForAssertion(() => Assert.Contains("Закриття періоду із зауваженнями", page.Markup), Wait);
        await Click("Повернутися та виправити");
        // Backing out of the dialog leaves no lock date stored.
        Assert.Null(await LockDateAsync(company.Id));
        await Click("Зафіксувати та закрити період до 31.03");
        // The close button reopens the dialog, and this click confirms it.
        await Click("Все одно закрити період");
        page.WaitForAssertion(() => Assert.Contains("Зняти блокування періоду", page.Markup), Wait);
        Assert.Equal(new DateTime(year, 3, 31), await LockDateAsync(company.Id));
        // The company held by CompanyContextService is updated as well, not only the stored one.
        Assert.Equal(new DateTime(year, 3, 31), app.Get<CompanyContextService>().CurrentCompany!.PeriodLockDate);
        // A report dated on the lock date itself is refused, and the message names the closed
        // period.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SaveZAsync(company.Id, new DateTime(year, 3, 31)));
        Assert.Contains("період до 31.03", refused.Message);

        await Click("Зняти блокування періоду");
        // Checked straight after the click, with no wait.
        Assert.DoesNotContain("Зняти блокування періоду", page.Markup);
        Assert.Null(await LockDateAsync(company.Id));
        // Once unlocked, the same save that was refused goes through.
        await SaveZAsync(company.Id, new DateTime(year, 3, 31));

        // Categorised, the audit is clean and the lock needs no confirmation.
        var tx = (await bank.GetTransactionsAsync(company.Id)).Single();
        // The payment gets the first category treated as directly taxable income.
        await bank.UpdateCategoryAsync(tx.Id, (await bank.GetCategoriesAsync()).First(c => c.TaxTreatment == FopIncomeTreatment.DirectTaxableIncome).Id);
        await Click("Оновити перевірку");
        page.WaitForAssertion(() => Assert.DoesNotContain("без статті", page.Markup), Wait);
        await Click("Зафіксувати та закрити період до 31.03");
        // A clean audit locks at once, so the page moves straight to its already-locked message
        // with no dialog.
        page.WaitForAssertion(() => Assert.Contains("Період уже зафіксовано по 31.03", page.Markup), Wait);
        Assert.DoesNotContain("Закриття періоду із зауваженнями", page.Markup);
        Assert.Equal(new DateTime(year, 3, 31), await LockDateAsync(company.Id));
    }

    [Fact]
    public async Task Locked_period_refuses_changes_dated_on_or_before_the_lock_date()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        // Hired on 2 January 2025 through UnifiedReportTests' helper, not PayrollKit.
        await UnifiedReportTests.HireAsync(app, company.Id, "Коваленко", "Ольга", "3333333333", 10000m, new DateTime(2025, 1, 2));
        await SaveZAsync(company.Id, new DateTime(2025, 3, 20));
        var sheets = app.Get<TimesheetService>();
        var staff = await sheets.GetActiveEmployeesForMonthAsync(company.Id, 2025, 3);
        // A March timesheet is saved, but no salary is calculated for March.
        await sheets.SaveTimesheetAsync(company.Id, 2025, 3, staff, await sheets.GenerateAutoFilledNormAsync(company.Id, 2025, 3, staff));

        // A timesheet without a calculated salary is reported as an incomplete payroll of the month.
        var closing = app.Get<PeriodClosingService>();
        // Auditing up to 31 March counts that one timesheet without a payroll.
        Assert.Equal(1, (await closing.RunAuditAsync(company.Id, new DateTime(2025, 3, 31))).IncompletePayrollsCount);
        // The lock is passed with a time of 15:00, but only the date is stored, as the next
        // assertion shows.
        await closing.SetLockDateAsync(company.Id, new DateTime(2025, 3, 31, 15, 0, 0));
        Assert.Equal(new DateTime(2025, 3, 31), await LockDateAsync(company.Id));

        var zreports = app.Get<ZReportService>();
        // The single stored report is the one from 20 March.
        var march = (await zreports.GetZReportsAsync(company.Id)).Single();
        // Adding on the lock date, moving an older report to the trash, and the month's payroll (dated on its last day) are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SaveZAsync(company.Id, new DateTime(2025, 3, 31)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => zreports.SoftDeleteZReportsAsync(new() { march.Id }));
        // Saving March's timesheet with 31 blank days per employee is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sheets.SaveTimesheetAsync(company.Id, 2025, 3, staff,
            staff.ToDictionary(e => e.Id, _ => Enumerable.Repeat("", 31).ToList())));
        // So is moving a locked report out of the period.
        march.ReportDate = new DateTime(2025, 4, 2);
        // The stored report still falls on 20 March, inside the period, so saving it with an April
        // date is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => zreports.SaveZReportsAsync(new() { march }));
        // The day after is open.
        await SaveZAsync(company.Id, new DateTime(2025, 4, 1));
        await sheets.SaveTimesheetAsync(company.Id, 2025, 4, staff, await sheets.GenerateAutoFilledNormAsync(company.Id, 2025, 4, staff));
        // Only the 20 March and 1 April reports exist; every save dated 31 March was refused.
        Assert.Equal(2, (await zreports.GetZReportsAsync(company.Id)).Count);
    }
}
