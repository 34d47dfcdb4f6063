using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components.Forms;

namespace ElbeDor.Tests;

[Collection("App")]
public class ZReportTests(AppFixture app)
{
    [Fact]
    public async Task Z_reports_are_imported_from_Excel_summed_trashed_and_deleted()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<ZReportsPage>();
        // Month "0" is all months. The import button stays disabled until the year is set.
        cut.WaitForAssertion(() => cut.FindAll("select").First(s => s.TextContent.Contains("Всі місяці")).Change("0"));
        cut.WaitForAssertion(() => cut.Find("input[placeholder='2026']").Change("2026"));
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Завантажити Z-звіти") && !b.HasAttribute("disabled")).Click());
        // The workbook is copied to the output under Data.
        var file = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Data", "z-reports.xlsx"));
        cut.WaitForAssertion(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(file, "z-reports.xlsx")));
        cut.WaitForAssertion(() => cut.FindAll(".app-modal-backdrop button").First(b => b.TextContent.Contains("Імпортувати обрані")).Click(), TimeSpan.FromSeconds(10));
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("div.app-modal-backdrop")), TimeSpan.FromSeconds(10));
        // 5 230.50 + 4 100.00 = 9 330.50.
        Assert.Contains("9330,50", Regex.Replace(cut.Markup, @"\s", ""));

        var reports = app.Get<ZReportService>();
        var saved = await reports.GetZReportsAsync(company.Id);
        // Newest first. Cash plus card gives the total: 1 500 + 2 600 = 4 100.
        Assert.Equal(new[] { ("102", new DateTime(2026, 12, 2), 4100m, 1500m, 2600m, 120m), ("101", new DateTime(2026, 12, 1), 5230.50m, 3000m, 2230.50m, 0m) },
            saved.Select(z => (z.FiscalNumber, z.ReportDate, z.TotalAmount, z.CashAmount, z.CardAmount, z.ReturnAmount)));

        // Each confirmation closes once its action is done.
        void Confirm(string title)
        {
            cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("102")).QuerySelector($"button[title='{title}']")!.Click());
            // The last footer button confirms.
            cut.WaitForAssertion(() => cut.FindAll(".app-modal-footer button").Last().Click());
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("div.app-modal-backdrop")));
        }
        Confirm("Перемістити в корзину");
        // Active and trashed counts.
        Assert.Equal((1, 1), await reports.GetCountsAsync(company.Id));
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Корзина")).Click());
        cut.WaitForAssertion(() => Assert.Contains("102", cut.Find("table").TextContent));
        Confirm("Видалити остаточно");
        Assert.Equal((1, 0), await reports.GetCountsAsync(company.Id));
    }

    private static MemoryStream Workbook(params object[][] rows)
    {
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Z");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        var stream = new MemoryStream();
        book.SaveAs(stream);
        // Rewound, because SaveAs leaves the position at the end and the reader would see nothing.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task Tax_office_columns_are_read_and_a_report_of_a_known_day_and_sum_is_a_duplicate()
    {
        var import = app.Get<ZReportImportService>();
        object[] header = { "REGISTRATIONNUM", "NUMFIS", "ORDERDATE", "RLZSUM", "RLZSUMG", "RLZSUMB", "RETSUM" };
        var known = new ZReport { CompanyId = 7, FiscalNumber = "99", ReportDate = new DateTime(2026, 11, 7), TotalAmount = 700 };
        // The second row has no numbers and zero sums, so it is skipped. The third has no NUMFIS,
        // so its number falls back to REGISTRATIONNUM, and its date uses dd.MM.yyyy.
        var preview = await import.ParseZReportsExcelAsync(Workbook(header,
            new object[] { 4000123456d, 101, "2026-11-05", 1000.5, 600, 400.5, 0 },
            new object[] { "", "", "2026-11-06", 0, 0, 0, 0 },
            new object[] { 4000123456d, "", "07.11.2026", 700, 700, 0, 50 }), 7, new() { known });
        Assert.Equal(new[] { ("101", new DateTime(2026, 11, 5), 1000.5m, 600m, 400.5m, 0m, false), ("4000123456", new DateTime(2026, 11, 7), 700m, 700m, 0m, 50m, true) },
            preview.Select(p => (p.FiscalNumber, p.ReportDate, p.TotalAmount, p.CashAmount, p.CardAmount, p.ReturnAmount, p.IsDuplicate)));
        // A duplicate of the known 7 November, 700 report is listed but not preselected.
        Assert.Equal(new[] { true, false }, preview.Select(p => p.IsSelected));

        // A header alone is too few rows.
        var tooShort = await Assert.ThrowsAsync<InvalidOperationException>(() => import.ParseZReportsExcelAsync(Workbook(header), 7, new()));
        Assert.Contains("занадто мало рядків", tooShort.Message);
        // A row with only a date cannot be read.
        var unread = await Assert.ThrowsAsync<InvalidOperationException>(() => import.ParseZReportsExcelAsync(Workbook(header, new object[] { "", "", "2026-11-06" }), 7, new()));
        Assert.Contains("Не вдалося розпізнати", unread.Message);
    }

    [Fact]
    public async Task Reports_are_listed_by_month_and_only_trashed_ones_are_restored()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var reports = app.Get<ZReportService>();
        // The two reports sit either side of the November–December boundary.
        await reports.SaveZReportsAsync(new List<ZReport>
        {
            new() { CompanyId = company.Id, FiscalNumber = "11", ReportDate = new DateTime(2026, 11, 30), TotalAmount = 100 },
            new() { CompanyId = company.Id, FiscalNumber = "12", ReportDate = new DateTime(2026, 12, 1), TotalAmount = 200 },
        });
        var all = await reports.GetZReportsAsync(company.Id, 2026);
        // Newest first.
        Assert.Equal(new[] { "12", "11" }, all.Select(z => z.FiscalNumber));
        Assert.Equal("11", Assert.Single(await reports.GetZReportsAsync(company.Id, 2026, 11)).FiscalNumber);
        Assert.Empty(await reports.GetZReportsAsync(company.Id, 2025));

        await reports.SoftDeleteZReportsAsync(new() { all[0].Id });
        Assert.Equal("12", Assert.Single(await reports.GetZReportsAsync(company.Id, isDeleted: true)).FiscalNumber);
        // Both ids are passed. Only the trashed one changes, leaving two active and none trashed.
        await reports.RestoreZReportsAsync(all.Select(z => z.Id).ToList());
        Assert.Equal((2, 0), await reports.GetCountsAsync(company.Id));
    }
}
