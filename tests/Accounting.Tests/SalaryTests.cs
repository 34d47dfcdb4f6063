using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using ElbeDor.Components.Features.Payroll;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using Microsoft.AspNetCore.Components;
using UglyToad.PdfPig;

namespace ElbeDor.Tests;

[Collection("App")]
public class SalaryTests(AppFixture app)
{
    [Fact]
    public async Task Advance_and_month_are_calculated_saved_and_printed_with_the_dismissal_and_alimony_forms_and_the_yearly_summary()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        await PayrollKit.HireAsync(app, company, "Коваленко", 20000, new(2026, 2, 1), alimonyFrom: new(2026, 3, 1));
        var melnyk = await PayrollKit.HireAsync(app, company, "Мельник", 15000, new(2026, 1, 1), SalaryPaymentType.BankCard, dismissed: new(2026, 3, 20));
        await PayrollKit.SaveTimesheetByNormAsync(app, company.Id, 2026, 3);

        await using var ctx = app.Render();
        var cut = ctx.Render<PayrollSalarySection>(p => p.Add(x => x.Companies, app.Get<CompanyContextService>().AvailableCompanies)
            .Add(x => x.InitialCompanyId, company.Id).Add(x => x.InitialMonth, 3).Add(x => x.InitialYear, 2026));

        // Advance: 10 of March's 22 working days fall in the first half; 20 000 / 22 × 10 = 9 090.91, net 7 000.00.
        await PayrollKit.ClickAsync(cut, "Розрахувати суми авансу на основі збереженого табеля");
        await PayrollKit.ClickAsync(cut, "Зберегти аванс");
        var salary = app.Get<SalaryCalculationService>();
        Task<List<MonthlyPayroll>> SavedAsync() => salary.GetMonthlyPayrollsAsync(company.Id, 2026, 3);
        await PayrollKit.EventuallyAsync(SavedAsync, saved => Assert.Equal([7000m, 5250m], saved.Select(p => p.AdvanceAmount)));
        // Only the cash-paid employee is on the cash statement.
        var advanceDocx = PayrollKit.DocxText(await PayrollKit.OpenedAsync(cut, "Платіжна відомість на аванс (Word)"));
        Assert.Contains("Коваленко Олена Петрівна", advanceDocx);
        Assert.Contains("7 000.00", advanceDocx);
        Assert.DoesNotContain("Мельник", advanceDocx);
        Assert.DoesNotContain("{{", advanceDocx);

        await PayrollKit.ClickAsync(cut, "Зарплата");
        await PayrollKit.ClickAsync(cut, "Розрахувати повну заробітну плату на основі табеля");
        await PayrollKit.ClickAsync(cut, "Зберегти зарплату");
        // Коваленко: 15 400 net − 7 000 advance − 25 % alimony (3 850); Мельник: 15 of 22 days, 5 250 advance already paid.
        await PayrollKit.EventuallyAsync(SavedAsync, saved => Assert.Equal([("Коваленко", 20000m, 3850m, 4550m), ("Мельник", 10227.27m, 0m, 2625m)],
            saved.Select(p => (p.Employee!.Person!.LastName, p.GrossSalary, p.AlimonyAmount, p.NetSalary))));

        var statement = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(cut, "Платіжна відомість зарплати (PDF)"));
        Assert.Contains(PayrollKit.Flat("Коваленко Олена Петрівна 4 550.00"), statement[0]);

        Task RowButtonAsync(string name, string title) => cut.InvokeAsync(() =>
            cut.FindAll("tr").First(r => r.TextContent.Contains(name)).QuerySelector($"button[title^='{title}']")!.Click());
        var slip = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(() => RowButtonAsync("Мельник", "Розрахунковий листок")));
        Assert.Single(slip);
        Assert.Contains(PayrollKit.Flat("Працівник (ПІБ): Мельник Олена Петрівна"), slip[0]);
        Assert.Contains(PayrollKit.Flat($"15 роб.дн. {10227.27m:N2}"), slip[0]);
        var payout = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(() => RowButtonAsync("Мельник", "Окремий платіж")));
        Assert.Contains(PayrollKit.Flat($"№ Р-{melnyk.Id}"), payout[0]);
        Assert.Contains(PayrollKit.Flat("Мельник Олена Петрівна 2 625.00"), payout[0]);
        var alimony = PayrollKit.PdfPages(await PayrollKit.OpenedAsync(() => RowButtonAsync("Коваленко", "Звіт про відрахування аліментів")));
        Assert.Single(alimony);
        Assert.Contains(PayrollKit.Flat("Боржник (платник аліментів): Коваленко Олена Петрівна"), alimony[0]);
        Assert.Contains(PayrollKit.Flat($"Фактично утримана сума аліментів {3850m:N2} грн"), alimony[0]);

        await PayrollKit.ClickAsync(cut, "Річний звіт");
        cut.WaitForAssertion(() => Assert.Contains($"{30227.27m:N2}", cut.Markup), PayrollKit.Wait);
    }

    [Fact]
    public async Task Month_pays_sick_days_by_their_leave_day_tops_up_to_the_minimum_wage_and_carries_the_cash_rounding()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var emp = await PayrollKit.HireAsync(app, company, "Ткаченко", 6000, new(2026, 1, 1));
        // Sick from Thursday 26 February to Friday 6 March: the first five days of the leave are the employer's.
        await app.Get<SickLeaveService>().SaveSickLeaveAsync(new SickLeave
        {
            CompanyId = company.Id, EmployeeId = emp.Id, StartDate = new(2026, 2, 26), EndDate = new(2026, 3, 6),
            TotalDays = 9, EmployerDays = 5, PfuDays = 4, AverageDailySalary = 300,
        });
        var salary = app.Get<SalaryCalculationService>();
        async Task<MonthlyPayroll> MonthAsync(int month)
        {
            await PayrollKit.SaveTimesheetByNormAsync(app, company.Id, 2026, month);
            var payrolls = await salary.CalculateCompanyMonthBatchAsync(company.Id, 2026, month, await salary.GetMonthlyPayrollsAsync(company.Id, 2026, month));
            await salary.SaveMonthlyPayrollsAsync(company.Id, 2026, month, payrolls);
            return payrolls.Single();
        }

        // February: 18 of 20 working days; the minimum wage 8 647 × 18/20 tops up 5 400; 3 employer sick days.
        var feb = await MonthAsync(2);
        Assert.Equal((20, 18, 5400m, 2382.30m, 900m, 0m, 8682.30m, 6685m, 0m, 0.37m, 0m),
            (feb.NormDays, feb.WorkedDays, feb.SalaryForWorkedDays, feb.MinWageSupplement, feb.SickPayEmployer, feb.SickPayPfu,
             feb.GrossSalary, feb.NetSalary, feb.RoundingRemainderIn, feb.RoundingRemainderOut, feb.EsvDiff));
        // March: 17 of 22 days; leave days 4–5 (1–2 March) are still the employer's, 3–6 March go to the fund;
        // February's 0.37 is paid out now; the gross under the minimum wage owes the ESV difference.
        var mar = await MonthAsync(3);
        Assert.Equal((22, 17, 4636.36m, 2045.41m, 600m, 1200m, 8481.77m, 6531m, 0.37m, 0.33m, 36.35m),
            (mar.NormDays, mar.WorkedDays, mar.SalaryForWorkedDays, mar.MinWageSupplement, mar.SickPayEmployer, mar.SickPayPfu,
             mar.GrossSalary, mar.NetSalary, mar.RoundingRemainderIn, mar.RoundingRemainderOut, mar.EsvDiff));
    }

    [Theory]
    [InlineData(31, 252.34)]
    [InlineData(30, 0)]
    public async Task Dismissal_on_the_last_day_of_the_month_still_owes_the_minimum_ESV(int dismissalDay, double esvDiff)
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // Half a rate of 15 000 is 7 500, under the minimum wage of 8 647: (8 647 − 7 500) × 22 % is owed for a full month.
        var emp = await PayrollKit.HireAsync(app, company, "Бойко", 15000, new(2026, 1, 1), rate: 0.5m, dismissed: new(2026, 3, dismissalDay));
        var payroll = await app.Get<SalaryCalculationService>().CalculateEmployeeMonthAsync(company.Id, emp.Id, 2026, 3);
        Assert.Equal((decimal)esvDiff, payroll.EsvDiff);
    }

    [Theory]
    [InlineData(AlimonyCalculationType.Percentage, 0, 400, 250)]       // 25 % of 1 000
    [InlineData(AlimonyCalculationType.FixedAmount, 900, 400, 600)]    // what is left after the advance
    [InlineData(AlimonyCalculationType.FixedAmount, 900, 0, 700)]      // at most 70 % of net pay
    [InlineData(AlimonyCalculationType.FixedAmount, 900, 1000, 0)]     // the advance took it all
    public void Alimony_is_capped_by_seventy_percent_and_by_what_the_advance_left(AlimonyCalculationType type, double fixedAmount, double advance, double expected)
    {
        var emp = new Employee { HasAlimony = true, AlimonyType = type, AlimonyFixedAmount = (decimal)fixedAmount, AlimonyStartDate = new(2026, 3, 15) };
        var alimony = app.Get<AlimonyCalculationService>().Calculate(emp, 1000m, (decimal)advance, new(2026, 3, 1), new(2026, 3, 31));
        Assert.Equal((decimal)expected, alimony);
        // Not yet in force in February.
        Assert.Equal(0m, app.Get<AlimonyCalculationService>().Calculate(emp, 1000m, 0, new(2026, 2, 1), new(2026, 2, 28)));
    }
}

/// <summary>Payroll data made through the program's own services, and the output files read back.</summary>
internal static class PayrollKit
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private static long _taxId = 3100000000;

    /// <summary>An employee saved through EmployeeService and hired (and dismissed) by HR documents, as the screens do it.</summary>
    public static async Task<Employee> HireAsync(AppFixture app, Company company, string lastName, decimal salary, DateTime hired,
        SalaryPaymentType pay = SalaryPaymentType.Cash, decimal rate = 1m, DateTime? dismissed = null, DateTime? alimonyFrom = null)
    {
        var employees = app.Get<EmployeeService>();
        var id = await employees.SaveEmployeeWithPersonAsync(
            new Employee
            {
                CompanyId = company.Id, Position = "Бухгалтер", BaseSalary = salary, WorkRate = rate, PaymentType = pay, IsMainJob = true,
                AlimonyDocNumber = alimonyFrom == null ? null : "2-123/2026", AlimonyPercent = 25, AlimonyRecipientName = "Коваленко Ірина Петрівна",
                AlimonyRecipientIban = "UA213052990000026001234567890",
            },
            new Person { LastName = lastName, FirstName = "Олена", Patronymic = "Петрівна", TaxId = Interlocked.Increment(ref _taxId).ToString(), Gender = Gender.Female });
        var docs = app.Get<DocumentRegistryService>();
        async Task DocAsync(DocumentType type, DateTime date, string? reason = null) =>
            await docs.SaveOrUpdateDocumentAsync(company.Id, id, type, type.ToString(), $"{(int)type}-{id}", dismissalReasonText: reason, docDate: date, effectiveDate: date);
        await DocAsync(DocumentType.HireApplication, hired);
        await DocAsync(DocumentType.HireOrder, hired);
        if (alimonyFrom is { } from) await DocAsync(DocumentType.AlimonyOrder, from);
        if (dismissed is { } d)
        {
            await DocAsync(DocumentType.DismissalApplication, d, "ст. 38 — За власним бажанням");
            await DocAsync(DocumentType.DismissalOrder, d, "ст. 38 — За власним бажанням");
        }
        return (await employees.GetFullEmployeeDetailsAsync(id))!;
    }

    /// <summary>Reads until the check passes (a screen's save runs on after its click returns).</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Action<T> check)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            try { check(value); return value; }
            catch when (i < 600) { await Task.Delay(100); }
        }
    }

    /// <summary>The timesheet of the month filled by the norm and saved, as "Заповнити за нормою" and "Зберегти табель" do.</summary>
    public static async Task SaveTimesheetByNormAsync(AppFixture app, int companyId, int year, int month)
    {
        var timesheets = app.Get<TimesheetService>();
        var employees = await timesheets.GetActiveEmployeesForMonthAsync(companyId, year, month);
        await timesheets.SaveTimesheetAsync(companyId, year, month, employees, await timesheets.GenerateAutoFilledNormAsync(companyId, year, month, employees));
    }

    /// <summary>Looks on the renderer's thread until <paramref name="find"/> finds the element, then acts on it there. It polls:
    /// a wait keyed to the renders of <paramref name="cut"/> misses what a child component renders by itself.</summary>
    public static async Task ActAsync<T>(IRenderedComponent<T> cut, Func<AngleSharp.Dom.IElement?> find, Action<AngleSharp.Dom.IElement> act) where T : IComponent
    {
        for (var started = DateTime.UtcNow; ; await Task.Delay(50))
        {
            var done = false;
            await cut.InvokeAsync(() => { if (find() is { } e) { act(e); done = true; } });
            if (done) return;
            if (DateTime.UtcNow - started > Wait) throw new TimeoutException("Not on the screen: " + cut.Markup[..Math.Min(cut.Markup.Length, 2000)]);
        }
    }

    /// <summary>Waits for the enabled button whose title or text is <paramref name="button"/>, then finds and clicks it on the renderer's thread.</summary>
    public static Task ClickAsync<T>(IRenderedComponent<T> cut, string button) where T : IComponent =>
        ActAsync(cut, () => cut.FindAll("button").FirstOrDefault(b => (b.GetAttribute("title") == button || b.TextContent.Trim() == button) && !b.HasAttribute("disabled")),
            b => b.Click());

    public static Task<string> OpenedAsync<T>(IRenderedComponent<T> cut, string button) where T : IComponent => OpenedAsync(() => ClickAsync(cut, button));

    /// <summary>Acts and returns the file the launcher stand-in was asked to open (it writes "[Launcher] open &lt;path&gt;" to stderr).</summary>
    public static async Task<string> OpenedAsync(Func<Task> act)
    {
        var output = new StringWriter();
        var error = Console.Error;
        Console.SetError(TextWriter.Synchronized(output));
        try
        {
            await act();
            return await EventuallyAsync(() => Task.FromResult(Regex.Match(output.ToString(), @"\[Launcher\] open (.+)").Groups[1].Value.Trim()),
                path => Assert.NotEqual("", path));
        }
        finally { Console.SetError(error); }
    }

    public static string Flat(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static string[] PdfPages(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.GetPages().Select(p => Flat(p.Text)).ToArray();
    }

    /// <summary>The text of a .docx, one line per table row or paragraph outside tables.</summary>
    public static string DocxText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        return string.Join("\n", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableRow>()
            .Select(r => string.Join(" ", r.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>().Select(c => c.InnerText)))
            .Concat(body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText)));
    }
}
