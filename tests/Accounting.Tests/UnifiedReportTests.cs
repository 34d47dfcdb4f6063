/*
 * Exercises the quarterly unified report and the HR notification screens end to end through the
 * app fixture. Two internal helpers seed data the way the screens do: HireAsync stores an employee
 * together with a hire application and order, and PayMonthAsync fills a norm timesheet and saves
 * the calculated payrolls. Each month has to be paid after the hires and sick leave it should
 * include, and in calendar order. The report test then checks the rendered page, the totals that
 * UnifiedReportDataService returns against the saved payrolls, and the exported ZIP package. The
 * HR test checks that generation reports a failure when no save path comes back.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ElbeDor.Components.Pages;
using ElbeDor.Components.Shared;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using ElbeDor.Services.XmlTemplates;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Tests;

/// <summary>The reports to the tax office: the quarterly unified report (job 26) and the HR notification XML (job 27).</summary>
[Collection("App")]
public class UnifiedReportTests(AppFixture app)
{
    /// <summary>
    /// Upper bound for every WaitForAssertion poll below, since the page and the toasts update
    /// asynchronously after each InvokeAsync.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>An employee hired as the HR screens do it: the card, the application, then the order.</summary>
    internal static async Task<int> HireAsync(AppFixture app, int companyId, string lastName, string firstName, string taxId, decimal salary,
        DateTime hired, decimal rate = 1m, bool disabled = false, Gender gender = Gender.Male)
    {
        // The returned employee id also prefixes both document numbers, so the order number read
        // back in Annex 5 can be predicted as "{id}-К".
        var id = await app.Get<EmployeeService>().SaveEmployeeWithPersonAsync(
            new Employee { CompanyId = companyId, Position = "Продавець", ProfessionCode = "5220", BaseSalary = salary, WorkRate = rate, IsMainJob = true, IsDisabled = disabled },
            new Person { LastName = lastName, FirstName = firstName, Patronymic = "Іванович", TaxId = taxId, Gender = gender });
        var docs = app.Get<DocumentRegistryService>();
        // The application is dated two days and the order one day before the hire, and both take
        // effect on the hire date; for B that is 10 February 2025, which reappears as
        // HireDateInMonth and in Annex 5.
        await docs.SaveOrUpdateDocumentAsync(companyId, id, DocumentType.HireApplication, "Заява про прийняття на роботу", $"{id}-З", docDate: hired.AddDays(-2), effectiveDate: hired);
        await docs.SaveOrUpdateDocumentAsync(companyId, id, DocumentType.HireOrder, "Наказ про прийняття на роботу", $"{id}-К", docDate: hired.AddDays(-1), effectiveDate: hired);
        return id;
    }

    /// <summary>A month's payroll as the payroll screen makes it: timesheet by the norm, calculate, save.</summary>
    internal static async Task PayMonthAsync(AppFixture app, int companyId, int year, int month)
    {
        var sheets = app.Get<TimesheetService>();
        var staff = await sheets.GetActiveEmployeesForMonthAsync(companyId, year, month);
        // Only employees active in the month get a timesheet row, and the sheet is saved before
        // any payroll row is calculated.
        await sheets.SaveTimesheetAsync(companyId, year, month, staff, await sheets.GenerateAutoFilledNormAsync(companyId, year, month, staff));
        var salary = app.Get<SalaryCalculationService>();
        // The month's existing payrolls are passed in, recalculated for the whole company as one
        // batch, and then saved for the same month.
        var rows = await salary.CalculateCompanyMonthBatchAsync(companyId, year, month, await salary.GetMonthlyPayrollsAsync(companyId, year, month));
        await salary.SaveMonthlyPayrollsAsync(companyId, year, month, rows);
    }

    [Fact]
    public async Task Unified_report_builds_the_quarter_from_payrolls_and_exports_the_XML_package()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        // A pays above the ESV cap (15 minimum wages of 8000 in 2025) and is sick for 7 days in March (5 employer, 2 fund days);
        // B, disabled and part-time, is hired inside the quarter.
        var a = await HireAsync(app, company.Id, "Шевченко", "Тарас", "2222222222", 150000m, new DateTime(2024, 12, 2));
        // B is female, disabled and on a 0.5 rate, which gives the main form counts of two staff,
        // one female and one disabled asserted below.
        var b = await HireAsync(app, company.Id, "Коваленко", "Ольга", "3333333333", 10000m, new DateTime(2025, 2, 10), 0.5m, true, Gender.Female);
        await PayMonthAsync(app, company.Id, 2025, 1);
        await PayMonthAsync(app, company.Id, 2025, 2);
        // The amounts are calculated onto the object before it is saved. It is saved before March
        // is paid, so A's March payroll holds the SickPayPfu that is later matched against income
        // code 128.
        var sick = new SickLeave { CompanyId = company.Id, EmployeeId = a, StartDate = new DateTime(2025, 3, 3), EndDate = new DateTime(2025, 3, 9) };
        await app.Get<SickLeaveService>().CalculateSickLeaveAmountsAsync(sick);
        await app.Get<SickLeaveService>().SaveSickLeaveAsync(sick);
        await PayMonthAsync(app, company.Id, 2025, 3);
        // Only January to March are paid, so sums over the whole year equal the quarter totals.
        var payrolls = await app.Get<SalaryCalculationService>().GetYearlyPayrollsAsync(company.Id, 2025);

        await using var ctx = app.Render();
        var toasts = ctx.Render<ToastContainer>();
        var page = ctx.Render<UnifiedTaxReportPage>();
        page.WaitForAssertion(() => Assert.Contains("Штатна чисельність", page.Markup), Wait);
        await page.InvokeAsync(() => page.Find("input[type=number]").ChangeAsync(new ChangeEventArgs { Value = "2025" }));
        await page.InvokeAsync(() => page.Find("select").ChangeAsync(new ChangeEventArgs { Value = "1" }));
        // The quarter has loaded once the gross total appears, formatted N2 in the same culture
        // the page uses.
        page.WaitForAssertion(() => Assert.Contains(payrolls.Sum(p => p.GrossSalary).ToString("N2"), page.Markup), Wait);
        // For 4ДФ the six rows are one for A in January, A and B in February, and A, B and the
        // code 128 sick pay in March; Annex 5 has one row because only B is hired inside the
        // quarter.
        foreach (var (tab, rows) in new[] { ("Додаток 1", 6), ("4ДФ", 6), ("Додаток 5", 1) })
        {
            await page.InvokeAsync(() => page.FindAll("button").First(x => x.TextContent.Contains(tab)).Click());
            page.WaitForAssertion(() => Assert.Equal(rows, page.FindAll("tbody tr").Count), Wait);
        }

        // The page shows what the service built; the totals of each annex agree with the payrolls and the main form.
        var r = await app.Get<UnifiedReportDataService>().BuildQuarterlyReportAsync(company.Id, 2025, 1);
        var f = r.MainForm;
        Assert.Equal((2, 1, 1), (f.TotalStaffCount, f.FemaleCount, f.DisabledCount));
        Assert.Equal(payrolls.Sum(p => p.GrossSalary), f.TotalGrossIncome);
        Assert.Equal(f.TotalGrossIncome, r.Annex1Records.Sum(x => x.GrossIncome));
        Assert.Equal(f.TotalGrossIncome, r.Annex4DfRecords.Sum(x => x.IncomeAccrued));
        Assert.Equal(payrolls.Sum(p => p.Esv + p.EsvDiff), f.TotalEsvToPay);
        Assert.Equal(f.TotalEsvToPay, r.Annex1Records.Sum(x => x.EsvAmount));
        Assert.Equal(f.TotalEsvBase, r.Annex1Records.Sum(x => x.EsvBaseAmount));
        Assert.Equal((payrolls.Sum(p => p.Pdfo), payrolls.Sum(p => p.Vz)), (r.Annex4DfRecords.Sum(x => x.PitAccrued), r.Annex4DfRecords.Sum(x => x.MilitaryTaxAccrued)));
        var january = r.Annex1Records.Single(x => x.EmployeeId == a && x.CalendarMonth == 1);
        // Worked cap: 15 × 8000 = 120000 is the ESV base out of 150000 gross, and 22% of it gives
        // 26400; January counts all 31 days because A was hired in December.
        Assert.Equal((1, 150000m, 120000m, 26400m, 31), (january.CategoryCode, january.GrossIncome, january.EsvBaseAmount, january.EsvAmount, january.CalendarDaysInEmployment));
        // Distinct() collapses the per-month rows and Order() sorts them, so only the set of codes
        // is compared.
        Assert.Equal(new[] { 1, 2, 29 }, r.Annex1Records.Select(x => x.CategoryCode).Distinct().Order());
        Assert.Equal(payrolls.Single(p => p.EmployeeId == a && p.Month == 3).SickPayPfu, r.Annex4DfRecords.Single(x => x.IncomeCode == "128").IncomeAccrued);
        Assert.Equal(new DateTime(2025, 2, 10), r.Annex4DfRecords.Single(x => x.EmployeeId == b && x.CalendarMonth == 2).HireDateInMonth);
        var hire = Assert.Single(r.Annex5Records);
        // B's disability gives category 2 here, and the order number is the one HireAsync stored.
        Assert.Equal((b, 2, $"{b}-К", new DateTime(2025, 2, 10)), (hire.EmployeeId, hire.CategoryCode, hire.OrderNumber, hire.HireDate));

        await page.InvokeAsync(() => page.FindAll("button").First(x => x.TextContent.Contains("Експорт пакета XML")).Click());
        toasts.WaitForAssertion(() => Assert.Contains("Пакет XML успішно експортовано", toasts.Markup), Wait);
        // The TIN in the file name is the same one the main form's TIN element carries.
        var zipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Податковий_розрахунок_ПДФО_ЄСВ_3012345678_Q1_2025.zip");
        try
        {
            // The using ends with the try block, so the archive is closed before the finally
            // deletes it; File.Delete does not throw if the export never wrote the file.
            using var zip = ZipFile.OpenRead(zipPath);
            // The entry order is compared as a sequence, so a different file order in the package
            // fails as well.
            Assert.Equal(new[] { "F0500109_Головна.xml", "F0510109_Д1_Місяць_1.xml", "F0510109_Д1_Місяць_2.xml", "F0510109_Д1_Місяць_3.xml",
                "F0510409_4ДФ_Місяць_1.xml", "F0510409_4ДФ_Місяць_2.xml", "F0510409_4ДФ_Місяць_3.xml", "F0510509_Д5_Кадри.xml" }, zip.Entries.Select(e => e.FullName));
            XDocument Read(string name)
            {
                // Entries are decoded as windows-1251 before parsing.
                using var reader = new StreamReader(zip.GetEntry(name)!.Open(), Encoding.GetEncoding("windows-1251"));
                return XDocument.Load(reader);
            }
            var main = Read("F0500109_Головна.xml").Root!;
            // The first quarter is declared by its last month.
            Assert.Equal(("F05", "001", "3012345678", "3"), (main.Element("DECLARHEAD")!.Element("C_DOC")!.Value, main.Element("DECLARHEAD")!.Element("C_DOC_SUB")!.Value,
                main.Element("DECLARHEAD")!.Element("TIN")!.Value, main.Element("DECLARHEAD")!.Element("PERIOD_MONTH")!.Value));
            // Invariant F2 writes the ESV total with a dot and two decimals whatever the test
            // culture is.
            Assert.Equal(f.TotalEsvToPay.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), main.Element("DECLARBODY")!.Element("R03G1")!.Value);
            var march = Read("F0510409_4ДФ_Місяць_3.xml").Root!.Element("DECLARBODY")!;
            // Order() makes the check independent of the row order in the March 4ДФ file.
            Assert.Equal(new[] { "101", "101", "128" }, march.Elements("T1RXXXXG6").Select(e => e.Value).Order());
        }
        finally { File.Delete(zipPath); }
    }

    [Fact]
    public async Task HR_notification_XML_is_built_but_not_saved_without_the_Windows_dialog()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup2);
        await HireAsync(app, company.Id, "Коваленко", "Ольга", "3333333333", 10000m, new DateTime(2025, 2, 10));
        await using var ctx = app.Render();
        var toasts = ctx.Render<ToastContainer>();
        var page = ctx.Render<HrReportsPage>();
        page.WaitForAssertion(() => Assert.Contains("Коваленко Ольга Іванович", page.Markup), Wait);
        // Ticks the first employee row; the generate button's caption then shows the selection
        // count.
        await page.InvokeAsync(() => page.FindAll("tbody input[type=checkbox]")[0].Change(true));
        var generate = page.FindAll("button").First(x => x.TextContent.Contains("Згенерувати XML"));
        Assert.Contains("(1)", generate.TextContent);
        // DpsNotificationXmlService builds the document, then asks comdlg32 for a path; off Windows it answers as a cancelled
        // dialog (null), which the page reports as a file it could not make.
        await page.InvokeAsync(() => generate.Click());
        // The failure toast must appear, and the next line makes sure the success toast was not
        // shown as well.
        toasts.WaitForAssertion(() => Assert.Contains("Не вдалося сформувати XML-файл.", toasts.Markup), Wait);
        Assert.DoesNotContain("успішно створено", toasts.Markup);
    }
}
