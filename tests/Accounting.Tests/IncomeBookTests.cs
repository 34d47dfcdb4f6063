/*
 * Tests the income book built from Z-reports and bank transactions. One test renders
 * IncomeBookPage and checks its monthly, daily and quarterly totals and its Excel and PDF exports;
 * one theory builds the workbook for three tax systems. SeedAsync gives each test the same year of
 * data, so the expected figures follow from it: Q1 3900, Q2 3000 and 6900 for the year.
 */
using ClosedXML.Excel;
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.PdfTemplates;
using Microsoft.Maui.Storage;
using UglyToad.PdfPig;

namespace ElbeDor.Tests;

[Collection("App")]
public class IncomeBookTests(AppFixture app)
{
    /// <summary>
    /// Upper bound for the page's asynchronous loads and exports; the PDF export gets 90 seconds
    /// instead.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The year's income as the Z-report and bank screens save it: register takings in January and February (a return of 100),
    /// a customer payment and a card-terminal settlement in April, a supplier payment in May.
    /// Income: bank 500 + 500 + 3000, cash 1000 + 2000, returns 100; the settlement is already in the registers' card sales.
    /// </summary>
    private async Task<Company> SeedAsync(TaxSystemType tax, int year)
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, tax);
        await app.Get<ZReportService>().SaveZReportsAsync(new()
        {
            new ZReport { CompanyId = company.Id, FiscalNumber = "101", ReportDate = new DateTime(year, 1, 15), CashAmount = 1000, CardAmount = 500, TotalAmount = 1500 },
            new ZReport { CompanyId = company.Id, FiscalNumber = "102", ReportDate = new DateTime(year, 2, 20), CashAmount = 2000, CardAmount = 500, TotalAmount = 2500, ReturnAmount = 100 },
        });
        var bank = app.Get<BankStatementService>();
        // The seeded category is looked up by name and attached to the supplier payment below.
        var supplier = (await bank.GetCategoriesAsync()).Single(c => c.Name == "Оплата постачальникам за товари/послуги");
        await bank.SaveTransactionsAsync(new()
        {
            new BankTransaction { CompanyId = company.Id, TransactionDate = new DateTime(year, 4, 10), Amount = 3000, Purpose = "Оплата за послуги згідно рахунку № 7", CounterpartyName = "ТОВ «Полісся»" },
            new BankTransaction { CompanyId = company.Id, TransactionDate = new DateTime(year, 4, 11), Amount = 5000, Purpose = "Зарахування торговельної виручки за 10.04" },
            new BankTransaction { CompanyId = company.Id, TransactionDate = new DateTime(year, 5, 5), Amount = 1200, Direction = TransactionDirection.Expense, Purpose = "Оплата за товар", CounterpartyName = "ТОВ «Склад»", CashFlowCategoryId = supplier.Id },
        });
        return company;
    }

    [Fact]
    public async Task Income_book_shows_monthly_and_daily_views_with_totals_and_exports_Excel_and_PDF()
    {
        // Seeded in the current year so the page, left at its defaults, shows this data; the
        // theory uses a fixed year through the service instead.
        int year = DateTime.Today.Year;
        var company = await SeedAsync(TaxSystemType.SingleTaxGroup3_5Pct, year);
        await using var ctx = app.Render();
        var page = ctx.Render<IncomeBookPage>();
        // The monthly grid's footer aggregates.
        page.WaitForAssertion(() => Assert.Contains(6900m.ToString("N2"), page.Find("tfoot").TextContent), Wait);
        var footer = page.Find("tfoot").TextContent;
        foreach (var total in new[] { 4000m, 3000m, 6900m }) Assert.Contains(total.ToString("N2"), footer);
        Assert.Contains("-" + 100m.ToString("N2"), footer);

        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Щоденно")).Click());
        page.WaitForAssertion(() => Assert.Contains($"10.04.{year}", page.Markup), Wait);
        Assert.Contains($"20.02.{year}", page.Markup);
        // Limiting to Q1 drops April: the bank column becomes 500 + 500 = 1000 and the 10.04 row
        // disappears.
        await page.InvokeAsync(() => page.Find("select").Change("Q1"));
        page.WaitForAssertion(() => Assert.Contains(1000m.ToString("N2"), page.Find("tfoot").TextContent), Wait);
        Assert.DoesNotContain($"10.04.{year}", page.Markup);

        // The export puts the file in the cache directory, named by tax group, tax ID and year.
        // Stale files are removed first so File.Exists proves a new export.
        var book = Path.Combine(FileSystem.CacheDirectory, $"Книга_доходів_ФОП_3група_{company.TaxId}_{year}");
        File.Delete(book + ".xlsx");
        File.Delete(book + ".pdf");
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Excel (.xlsx)")).Click());
        page.WaitForAssertion(() => Assert.True(File.Exists(book + ".xlsx")), Wait);
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("PDF (.pdf)")).Click());
        page.WaitForAssertion(() => Assert.True(File.Exists(book + ".pdf")), TimeSpan.FromSeconds(90));
        using var pdf = PdfDocument.Open(book + ".pdf");
        var text = string.Join(" ", pdf.GetPages().Select(p => p.Text));
        Assert.Contains("Бондар Андрій Миколайович", text);
        // The PDF must hold the owner's full name and a figure ending in 900,00, as the totals
        // 3900 and 6900 do.
        Assert.Contains("900,00", text);
    }

    [Theory]
    [InlineData(TaxSystemType.SingleTaxGroup2)]
    [InlineData(TaxSystemType.SingleTaxGroup3_5Pct)]
    [InlineData(TaxSystemType.General)]
    public async Task Income_book_workbooks_hold_their_figures(TaxSystemType tax)
    {
        var company = await SeedAsync(tax, 2025);
        var data = await app.Get<IncomeBookService>().GetIncomeBookAsync(company.Id, 2025);
        // Q1 is 1000 + 500 + 2000 + 500 − 100 = 3900 for all three systems. Q2 income is only the
        // 3000 customer payment: the 5000 settlement is left out and the 1200 supplier payment is
        // an expense.
        Assert.Equal((3900m, 3000m), (data.Summary.Q1Total, data.Summary.Q2Total));

        var path = await IncomeBookExcelService.GenerateExcelFileAsync(company, 2025, data);
        using var book = new XLWorkbook(path);
        var cells = book.Worksheet(1).CellsUsed().ToList();
        // Numeric cells are read as decimals and formatted N2 in the current culture, the same way
        // as the expected values, so the comparison does not depend on locale.
        string Text(IXLCell c) => c.Value.IsNumber ? ((decimal)c.Value.GetNumber()).ToString("N2") : c.GetString();
        Assert.DoesNotContain(cells, c => Text(c).Contains("{{"));
        Assert.Contains(cells, c => Text(c).Contains(company.TaxId));
        // Each row's cells are joined with " | " so a label and its figures can be matched as one
        // string.
        var rows = cells.GroupBy(c => c.Address.RowNumber).Select(g => string.Join(" | ", g.Select(Text))).ToList();
        string Row(string label) => rows.First(r => r.Contains(label));
        // The general book's year total is 1500 + 2500 + 3000 = 7000, with the 100 return not
        // subtracted; the single-tax books give 6900.
        if (tax == TaxSystemType.General)
        {
            // One row per operation: the registers' takings, the customer payment, the supplier payment as materials.
            Assert.Contains(1500m.ToString("N2"), Row("Z-звіт (виручка РРО/ПРРО) від 15.01.2025"));
            Assert.Contains(3000m.ToString("N2"), Row("Оплата за послуги згідно рахунку № 7"));
            Assert.Contains(1200m.ToString("N2"), Row("ТОВ «Склад» (Оплата за товар)"));
            // The settlement is left out of the general book as well.
            Assert.DoesNotContain(rows, r => r.Contains("Зарахування торговельної виручки"));
        }
        else if (tax == TaxSystemType.SingleTaxGroup3_5Pct)
        {
            // A row per day, cash | bank | returned | income, under each month's total.
            Assert.Contains(string.Join(" | ", 2000m.ToString("N2"), 500m.ToString("N2"), 100m.ToString("N2"), 2400m.ToString("N2")), Row("20.02.2025"));
            Assert.Contains(3000m.ToString("N2"), Row("10.04.2025"));
            // No daily row appears for the settlement.
            Assert.DoesNotContain(rows, r => r.Contains("11.04.2025"));
        }
        // The year's total: net of the registers' return in the single-tax books; the general book lists gross takings.
        Assert.Contains(cells, c => Text(c) == (tax == TaxSystemType.General ? 7000m : 6900m).ToString("N2"));
    }
}
