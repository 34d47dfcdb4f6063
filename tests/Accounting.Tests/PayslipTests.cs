/*
 * Checks printed payroll forms. The first test hires two employees, fills March by the norm, then
 * calculates and saves the month through SalaryCalculationService. It then renders the P-7 and
 * statement sections, picks month and year, clicks print, and reads the text of the PDF each click
 * opened. The second test builds 60 payrolls in memory and calls FormP7PdfTemplate directly to
 * check page breaks. Page text has its whitespace stripped, so each expected string goes through
 * PayrollKit.Flat as well.
 */
using ElbeDor.Components.Features.Payroll;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using ElbeDor.Services.PdfTemplates;

namespace ElbeDor.Tests;

[Collection("App")]
public class PayslipTests(AppFixture app)
{
    [Fact]
    public async Task Form_P7_and_the_payroll_statement_are_printed_with_the_saved_figures()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        await PayrollKit.HireAsync(app, company, "Коваленко", 20000, new(2026, 2, 1));
        await PayrollKit.HireAsync(app, company, "Мельник", 15000, new(2026, 2, 1), SalaryPaymentType.BankCard);
        await PayrollKit.SaveTimesheetByNormAsync(app, company.Id, 2026, 3);
        var salary = app.Get<SalaryCalculationService>();
        await salary.SaveMonthlyPayrollsAsync(company.Id, 2026, 3,
            await salary.CalculateCompanyMonthBatchAsync(company.Id, 2026, 3, await salary.GetMonthlyPayrollsAsync(company.Id, 2026, 3)));
        var companies = app.Get<CompanyContextService>().AvailableCompanies;
        await using var ctx = app.Render();

        var p7 = ctx.Render<PayrollPayslipSection>(p => p.Add(x => x.Companies, companies));
        // The select takes the month number as text, and the number input takes the year.
        await p7.InvokeAsync(() => p7.Find("select").Change("3"));
        await p7.InvokeAsync(() => p7.Find("input[type=number]").Change("2026"));
        await PayrollKit.ClickAsync(p7, "Сформувати відомість");
        // OpenedAsync returns the path of the file the print click asked to have opened.
        var pages = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(p7, "Друк Форми № П-7 (PDF)"));
        Assert.Single(pages);
        // Gross 35 000; PDFO 18 % and VZ 5 % (8 050) withheld; 26 950 to pay.
        Assert.Contains(PayrollKit.Flat($"ВСЬОГО НАРАХОВАНО: {35000m:N2}"), pages[0]);
        Assert.Contains(PayrollKit.Flat($"СУМА ДО ВИПЛАТИ (на руки): {26950m:N2} грн"), pages[0]);
        // Columns are gross, taxes, advance and net: 20 000 × 23 % = 4 600 withheld, no advance,
        // 15 400 net; the 15 000 row gives 3 450 and 11 550.
        Assert.Contains(PayrollKit.Flat($"Коваленко Олена Петрівна {20000m:N2} {4600m:N2} {0m:N2} {15400m:N2}"), pages[0]);
        Assert.Contains(PayrollKit.Flat($"Мельник Олена Петрівна {15000m:N2} {3450m:N2} {0m:N2} {11550m:N2}"), pages[0]);

        var statement = ctx.Render<PayrollStatementSection>(p => p.Add(x => x.Companies, companies));
        await statement.InvokeAsync(() => statement.Find("select").Change("3"));
        await statement.InvokeAsync(() => statement.Find("input[type=number]").Change("2026"));
        await PayrollKit.ClickAsync(statement, "Оновити зведення");
        // Printing waits until the refreshed summary shows the 35 000 total.
        statement.WaitForAssertion(() => Assert.Contains($"{35000m:N2}", statement.Markup), PayrollKit.Wait);
        pages = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(statement, "Друк відомості (PDF)"));
        Assert.Single(pages);
        // Totals: gross, PDFO, VZ, withheld, net income, employer's ESV (22 %).
        Assert.Contains(PayrollKit.Flat($"РАЗОМ ПО ПІДПРИЄМСТВУ: {35000m:N2} {6300m:N2} {1750m:N2} {8050m:N2} {26950m:N2} {7700m:N2}"), pages[0]);
    }

    [Fact]
    public void A_long_form_P7_breaks_over_pages_and_repeats_its_table_header()
    {
        var company = new Company { Name = "ТОВ «Довга відомість»", TaxId = "41234568" };
        // Sixty rows with distinct surnames numbered 01–60 and gross 20 001 to 20 060, so each row
        // can be found on exactly one page.
        var payrolls = Enumerable.Range(1, 60).Select(i => new MonthlyPayroll
        {
            EmployeeId = i, Month = 3, Year = 2026, GrossSalary = 20000 + i, SalaryForWorkedDays = 20000 + i, Pdfo = 3600, Vz = 1000, NetSalary = 15400 + i,
            Employee = new Employee { Id = i, Person = new Person { LastName = $"Працівник{i:D2}", FirstName = "Олена", Patronymic = "Іванівна" } },
        }).ToList();

        // No sign-up or stored data is needed: the template builds the PDF from the objects it is
        // given.
        var pages = PayrollKit.PdfPages(FormP7PdfTemplate.GeneratePdf(company, payrolls, 3, 2026));
        Assert.True(pages.Length >= 2);
        // The table header, flattened, must appear on every page, the first included.
        Assert.All(pages, p => Assert.Contains("ПІБНарахованоПодаткиАвансДовиплати", p));
        // Each name appears on exactly one page, so a page break neither drops nor repeats a row.
        Assert.All(payrolls, p => Assert.Single(pages, page => page.Contains(PayrollKit.Flat(p.Employee!.FullName))));
        // The grand total 1 200 000 + 1 830 = 1 201 830 is checked on the first page.
        Assert.Contains(PayrollKit.Flat($"ВСЬОГО НАРАХОВАНО: {payrolls.Sum(p => p.GrossSalary):N2}"), pages[0]);
    }
}
