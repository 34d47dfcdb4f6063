/*
 * Fills an Excel income-book template with a company's identifiers and one year's monthly,
 * quarterly and cumulative income figures, then saves the workbook to the app cache.
 * GenerateFileAsync loads the template, reads the first worksheet and replaces each {{...}}
 * placeholder in it through ReplaceTag, with every amount turned into text by FormatAmount. It
 * sums the monthly summaries per quarter and builds running totals from those quarters. It then
 * sets A4 portrait printing and writes the file. GenerateAndOpenAsync runs that step and hands the
 * saved path to the platform launcher.
 */
using ClosedXML.Excel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using ElbeDor.Services.Helpers;
using ElbeDor.Domain;

namespace ElbeDor.Services.PdfTemplates;

public static class SingleTaxBookExcelService
{
    public static async Task<string> GenerateFileAsync(Company company, int year, IncomeBookResultDto data)
    {
        using var stream = await TemplateHelper.GetTemplateStreamAsync("IncomeBookTemplate.xlsx");
        using var workbook = new XLWorkbook(stream);
        // Only this one worksheet has its tags replaced; tags on any other sheet stay as they are.
        var ws = workbook.Worksheets.FirstOrDefault() ?? workbook.Worksheet(1);

        ReplaceTag(ws, "{{TaxId}}", company.TaxId ?? "");
        // The name falls back from FullName to Name, and then to an empty string.
        ReplaceTag(ws, "{{FopName}}", company.FullName ?? company.Name ?? "");
        ReplaceTag(ws, "{{Year}}", year.ToString());

        // 1. Квартальні суми
        var monthly = data.MonthlySummaries;

        // Quarters are grouped by each summary's QuarterNumber, not by its MonthNumber. A summary
        // whose QuarterNumber is outside 1–4 is left out of every quarter total, and an empty list
        // gives 0 for each quarter.
        decimal q1c = monthly.Where(x => x.QuarterNumber == 1).Sum(x => x.CashTotal), q2c = monthly.Where(x => x.QuarterNumber == 2).Sum(x => x.CashTotal), q3c = monthly.Where(x => x.QuarterNumber == 3).Sum(x => x.CashTotal), q4c = monthly.Where(x => x.QuarterNumber == 4).Sum(x => x.CashTotal);
        decimal q1b = monthly.Where(x => x.QuarterNumber == 1).Sum(x => x.BankTotal), q2b = monthly.Where(x => x.QuarterNumber == 2).Sum(x => x.BankTotal), q3b = monthly.Where(x => x.QuarterNumber == 3).Sum(x => x.BankTotal), q4b = monthly.Where(x => x.QuarterNumber == 4).Sum(x => x.BankTotal);
        decimal q1r = monthly.Where(x => x.QuarterNumber == 1).Sum(x => x.ReturnedTotal), q2r = monthly.Where(x => x.QuarterNumber == 2).Sum(x => x.ReturnedTotal), q3r = monthly.Where(x => x.QuarterNumber == 3).Sum(x => x.ReturnedTotal), q4r = monthly.Where(x => x.QuarterNumber == 4).Sum(x => x.ReturnedTotal);
        
        decimal q1_adj = monthly.Where(x => x.QuarterNumber == 1).Sum(x => x.AdjustedIncome), q2_adj = monthly.Where(x => x.QuarterNumber == 2).Sum(x => x.AdjustedIncome), q3_adj = monthly.Where(x => x.QuarterNumber == 3).Sum(x => x.AdjustedIncome), q4_adj = monthly.Where(x => x.QuarterNumber == 4).Sum(x => x.AdjustedIncome);
        decimal q1t = monthly.Where(x => x.QuarterNumber == 1).Sum(x => x.TotalAmount), q2t = monthly.Where(x => x.QuarterNumber == 2).Sum(x => x.TotalAmount), q3t = monthly.Where(x => x.QuarterNumber == 3).Sum(x => x.TotalAmount), q4t = monthly.Where(x => x.QuarterNumber == 4).Sum(x => x.TotalAmount);

        // Totals are cumulative. With q1=100, q2=50, q3=0 and q4=25, the results are h1=150,
        // m9=150 and year=175.
        decimal h1c = q1c + q2c;
        decimal m9c = h1c + q3c;
        decimal yearc = m9c + q4c;

        decimal h1b = q1b + q2b;
        decimal m9b = h1b + q3b;
        decimal yearb = m9b + q4b;

        decimal h1r = q1r + q2r;
        decimal m9r = h1r + q3r;
        decimal yearr = m9r + q4r;

        decimal h1_adj = q1_adj + q2_adj;
        decimal m9_adj = h1_adj + q3_adj;
        decimal year_adj = m9_adj + q4_adj;

        decimal h1t = q1t + q2t;
        decimal m9t = h1t + q3t;
        decimal yeart = m9t + q4t;

        // 2. Заповнюємо теги щомісячних значень
        for (int i = 1; i <= 12; i++)
        {
            // Only the first summary found for a month is used. A month with no summary gets 0 in
            // every column, and FormatAmount prints that as "-".
            var m = monthly.FirstOrDefault(x => x.MonthNumber == i);
            decimal cash = m?.CashTotal ?? 0, bank = m?.BankTotal ?? 0, acc = m?.ReturnedTotal ?? 0, add = m?.AdjustedIncome ?? 0, all = m?.TotalAmount ?? 0;

            // The quadrupled braces in the interpolated string stand for literal double braces, so
            // i=3 produces the tag "{{M3_Cash}}".
            ReplaceTag(ws, $"{{{{M{i}_Cash}}}}", FormatAmount(cash));
            ReplaceTag(ws, $"{{{{M{i}_Bank}}}}", FormatAmount(bank));
            ReplaceTag(ws, $"{{{{M{i}_Returned}}}}", FormatAmount(acc));
            ReplaceTag(ws, $"{{{{M{i}_Adj}}}}", FormatAmount(add));
            ReplaceTag(ws, $"{{{{M{i}_Free}}}}", "-");
            // "{{M1}}" is not a substring of "{{M1_Cash}}" or "{{M12}}", so this plain total tag
            // cannot hit the column tags above.
            ReplaceTag(ws, $"{{{{M{i}}}}}", FormatAmount(all));
        }

        // БЕЗПЕЧНА ЗАМІНА КВАРТАЛЬНИХ ТЕГІВ (РЯДКА "Усього")
        ReplaceTag(ws, "{{Q1_Cash}}", FormatAmount(q1c));
        ReplaceTag(ws, "{{Q2_Cash}}", FormatAmount(q2c));
        ReplaceTag(ws, "{{H1_Cash}}", FormatAmount(h1c));
        ReplaceTag(ws, "{{Q3_Cash}}", FormatAmount(q3c));
        ReplaceTag(ws, "{{M9Total_Cash}}", FormatAmount(m9c));
        // The underscore and space spellings are both replaced, so a template using either
        // spelling is filled. Only the M9Total, Q4 and Year tags of the cash and bank rows have
        // the space spelling.
        ReplaceTag(ws, "{{M9Total Cash}}", FormatAmount(m9c));
        ReplaceTag(ws, "{{Q4_Cash}}", FormatAmount(q4c));
        ReplaceTag(ws, "{{Q4 Cash}}", FormatAmount(q4c));
        ReplaceTag(ws, "{{Year_Cash}}", FormatAmount(yearc));
        ReplaceTag(ws, "{{Year Cash}}", FormatAmount(yearc));

        ReplaceTag(ws, "{{Q1_Bank}}", FormatAmount(q1b));
        ReplaceTag(ws, "{{Q2_Bank}}", FormatAmount(q2b));
        ReplaceTag(ws, "{{H1_Bank}}", FormatAmount(h1b));
        ReplaceTag(ws, "{{Q3_Bank}}", FormatAmount(q3b));
        ReplaceTag(ws, "{{M9Total_Bank}}", FormatAmount(m9b));
        ReplaceTag(ws, "{{M9Total Bank}}", FormatAmount(m9b));
        ReplaceTag(ws, "{{Q4_Bank}}", FormatAmount(q4b));
        ReplaceTag(ws, "{{Q4 Bank}}", FormatAmount(q4b));
        ReplaceTag(ws, "{{Year_Bank}}", FormatAmount(yearb));
        ReplaceTag(ws, "{{Year Bank}}", FormatAmount(yearb));

        ReplaceTag(ws, "{{Q1_Returned}}", FormatAmount(q1r));
        ReplaceTag(ws, "{{Q2_Returned}}", FormatAmount(q2r));
        ReplaceTag(ws, "{{H1_Returned}}", FormatAmount(h1r));
        ReplaceTag(ws, "{{Q3_Returned}}", FormatAmount(q3r));
        ReplaceTag(ws, "{{M9Total_Returned}}", FormatAmount(m9r));
        ReplaceTag(ws, "{{Q4_Returned}}", FormatAmount(q4r));
        ReplaceTag(ws, "{{Year_Returned}}", FormatAmount(yearr));

        // Квартал Free
        foreach (var qcode in new[] { "Q1", "Q2", "H1", "Q3", "M9Total", "Q4", "Year" })
        {
            // The five braces on each side produce two literal braces around the code, so "Q1"
            // gives "{{Q1_Free}}".
            ReplaceTag(ws, $"{{{{{qcode}_Free}}}}", "-");
        }

        ReplaceTag(ws, "{{Q1_Adj}}", FormatAmount(q1_adj));
        ReplaceTag(ws, "{{Q2_Adj}}", FormatAmount(q2_adj));
        ReplaceTag(ws, "{{H1_Adj}}", FormatAmount(h1_adj));
        ReplaceTag(ws, "{{Q3_Adj}}", FormatAmount(q3_adj));
        ReplaceTag(ws, "{{M9Total_Adj}}", FormatAmount(m9_adj));
        ReplaceTag(ws, "{{Q4_Adj}}", FormatAmount(q4_adj));
        ReplaceTag(ws, "{{Year_Adj}}", FormatAmount(year_adj));

        // Квартал Загальна сума
        ReplaceTag(ws, "{{Q1}}", FormatAmount(q1t));
        ReplaceTag(ws, "{{Q2}}", FormatAmount(q2t));
        ReplaceTag(ws, "{{H1}}", FormatAmount(h1t));
        ReplaceTag(ws, "{{Q3}}", FormatAmount(q3t));
        ReplaceTag(ws, "{{M9Total}}", FormatAmount(m9t));
        ReplaceTag(ws, "{{Q4}}", FormatAmount(q4t));
        // The year total uses "{{YearTotal}}" because "{{Year}}" was already filled with the year
        // number near the top.
        ReplaceTag(ws, "{{YearTotal}}", FormatAmount(yeart));

        // 4. НАЛАШТУВАННЯ ДРУКУ ТА ОРІЄНТАЦІЇ (Портрет / A4 / Поля)
        ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;
        ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
        ws.PageSetup.CenterHorizontally = true;
        ws.PageSetup.Margins.Left = 0.3;
        ws.PageSetup.Margins.Right = 0.3;
        ws.PageSetup.Margins.Top = 0.4;
        ws.PageSetup.Margins.Bottom = 0.4;
        
        // The print area runs from row 1 to the last used row, over columns 1–9 (A–I). If the
        // sheet reports no used row, it ends at row 35.
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 35;
        ws.PageSetup.PrintAreas.Clear();
        ws.PageSetup.PrintAreas.Add(1, 1, lastRow, 9);

        // The same company and year always give the same file name in the cache directory. A null
        // TaxId leaves that part of the name empty.
        var fileName = $"Книга_доходів_{company.TaxId}_{year}.xlsx";
        var path = Path.Combine(FileSystem.CacheDirectory, fileName);
        workbook.SaveAs(path);
        return path;
    }

    public static async Task GenerateAndOpenAsync(Company company, int year, IncomeBookResultDto data)
    {
        var path = await GenerateFileAsync(company, year, data);
        // The file is opened by whatever app the platform picks for .xlsx files.
        await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new OpenFileRequest
        {
            Title = $"Книга обліку доходів ФОП ({year})",
            File = new ReadOnlyFile(path)
        });
    }

    /// <summary>
    /// Zero and negative values both print as "-". A positive value is grouped with two decimals in
    /// the current culture; for example, 1234.5 gives "1,234.50" under an English culture.
    /// </summary>
    private static string FormatAmount(decimal val) => val > 0 ? val.ToString("N2") : "-";

    private static void ReplaceTag(IXLWorksheet ws, string tag, string value)
    {
        // Each cell found by the search has every copy of the tag replaced, and any other text in
        // the cell is kept. The cell is then written back as a string, so amounts end up as text,
        // not numbers.
        foreach (var cell in ws.Search(tag))
        {
            cell.Value = cell.GetString().Replace(tag, value);
        }
    }
}
