/*
 * Fills a spreadsheet template with a company's income and expense records for one year and saves
 * it as an .xlsx file. GenerateFileAsync replaces the header tags and uses the {{Date}} tag to
 * find the table. It grows the table to fit the records and writes one row per record, or a single
 * placeholder row when there are none. It then swaps each total tag for a column sum, sets page
 * layout and print area, and saves to the app cache directory. GenerateAndOpenAsync runs that
 * generation and passes the saved path to the system launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services.PdfTemplates
{
    public static class GeneralTaxBookExcelService
    {
        /// <summary>
        /// Returns the full path of the saved workbook. The total tags are replaced after the data
        /// rows are inserted, so they are found wherever the insertion pushed them.
        /// </summary>
        public static async Task<string> GenerateFileAsync(Company company, int year, IncomeBookResultDto data)
        {
            using var templateStream = await TemplateHelper.GetTemplateStreamAsync("GeneralTaxBookTemplate.xlsx");
            using var workbook = new XLWorkbook(templateStream);
            var ws = workbook.Worksheets.FirstOrDefault() ?? workbook.Worksheet(1);

            // Any header value can end up empty, but ReplaceTag still runs, so the tag text never
            // stays visible in the header.
            var fopName = company.FullName ?? company.Name ?? "";
            var taxId = company.TaxId ?? "";

            ReplaceTag(ws, "{{FopName}}", fopName);
            ReplaceTag(ws, "{{TaxId}}", taxId);
            ReplaceTag(ws, "{{Year}}", year.ToString());

            // The {{Date}} cell marks the first data row, and its text is overwritten either by
            // the first record's date or by the empty-period placeholder. If the template has no
            // such tag, the table starts at row 14.
            var searchDate = ws.Search("{{Date}}", System.Globalization.CompareOptions.Ordinal, false).FirstOrDefault();
            int startRow = searchDate?.Address.RowNumber ?? 14;

            var rows = data.GeneralTaxRows ?? new List<GeneralTaxBookRowDto>();

            if (rows.Any())
            {
                if (rows.Count > 1)
                {
                    // The template row itself holds the first record, so only Count - 1 rows are
                    // inserted below it. With 5 records, 4 rows are added, data fills startRow
                    // through startRow + 4, and everything below moves down.
                    ws.Row(startRow).InsertRowsBelow(rows.Count - 1);
                }

                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    int currentRow = startRow + i;

                    ws.Cell(currentRow, 1).Value = r.Date.ToString("dd.MM.yyyy");
                    ws.Cell(currentRow, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                    SetMoneyCell(ws.Cell(currentRow, 2), r.GrossWithVat);
                    SetMoneyCell(ws.Cell(currentRow, 3), r.GrossNoVat);
                    SetMoneyCell(ws.Cell(currentRow, 4), r.ReturnedAmount);
                    SetMoneyCell(ws.Cell(currentRow, 5), r.NetIncomeToDeclare);

                    ws.Cell(currentRow, 6).Value = r.DocumentDetails ?? "";
                    ws.Cell(currentRow, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                    ws.Cell(currentRow, 6).Style.Alignment.WrapText = true;

                    SetMoneyCell(ws.Cell(currentRow, 7), r.MaterialsWithVat);
                    SetMoneyCell(ws.Cell(currentRow, 8), r.MaterialsNoVat);
                    SetMoneyCell(ws.Cell(currentRow, 9), r.SalaryExpenses);
                    SetMoneyCell(ws.Cell(currentRow, 10), r.TaxAndEsvExpenses);
                    SetMoneyCell(ws.Cell(currentRow, 11), r.OtherWithVat);
                    SetMoneyCell(ws.Cell(currentRow, 12), r.OtherNoVat);
                    SetMoneyCell(ws.Cell(currentRow, 13), r.DepreciationExpenses);

                    // Only this column uses the signed variant: a negative net taxable income is
                    // printed, and only an exact zero shows a dash.
                    SetSignedMoneyCell(ws.Cell(currentRow, 14), r.NetTaxableIncome);

                    var docText = r.DocumentDetails ?? "";
                    int charsPerLine = 35;
                    // The height is a rough estimate from text length. An 80-character detail
                    // gives ceil(80 / 35) = 3 lines and 3 × 13.5 = 40.5 points. Empty text still
                    // counts as one line, and the 18-point minimum applies to short rows.
                    int estimatedLines = (int)Math.Ceiling((double)docText.Length / charsPerLine);
                    estimatedLines = Math.Max(1, estimatedLines);

                    ws.Row(currentRow).Height = Math.Max(18, estimatedLines * 13.5);
                }

                // The width is set only when there are records, so the placeholder layout keeps
                // the template's column width.
                ws.Column(6).Width = 32;
            }
            else
            {
                // With no records the first row shows January 1 of the year, a message in column
                // 6, and a dash in every other column from 2 to 14.
                ws.Cell(startRow, 1).Value = $"01.01.{year}";
                ws.Cell(startRow, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                ws.Cell(startRow, 6).Value = "Операцій за звітний період не зареєстровано";
                for (int col = 2; col <= 14; col++)
                    if (col != 6) { ws.Cell(startRow, col).Value = "-"; ws.Cell(startRow, col).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center); }
            }

            // Each total goes in as formatted text through ReplaceTag, not as a number, using the
            // current culture's N2 format. With no records every sum is 0. Net taxable income is
            // summed with its sign, so its total can be negative.
            ReplaceTag(ws, "{{Total_GrossWithVat}}", rows.Sum(x => x.GrossWithVat).ToString("N2"));
            ReplaceTag(ws, "{{Total_GrossNoVat}}", rows.Sum(x => x.GrossNoVat).ToString("N2"));
            ReplaceTag(ws, "{{Total_Returned}}", rows.Sum(x => x.ReturnedAmount).ToString("N2"));
            ReplaceTag(ws, "{{Total_NetToDeclare}}", rows.Sum(x => x.NetIncomeToDeclare).ToString("N2"));

            ReplaceTag(ws, "{{Total_MaterialsWithVat}}", rows.Sum(x => x.MaterialsWithVat).ToString("N2"));
            ReplaceTag(ws, "{{Total_MaterialsNoVat}}", rows.Sum(x => x.MaterialsNoVat).ToString("N2"));

            ReplaceTag(ws, "{{Total_Salary}}", rows.Sum(x => x.SalaryExpenses).ToString("N2"));
            ReplaceTag(ws, "{{Total_Taxes}}", rows.Sum(x => x.TaxAndEsvExpenses).ToString("N2"));

            ReplaceTag(ws, "{{Total_OtherWithVat}}", rows.Sum(x => x.OtherWithVat).ToString("N2"));
            ReplaceTag(ws, "{{Total_OtherNoVat}}", rows.Sum(x => x.OtherNoVat).ToString("N2"));

            ReplaceTag(ws, "{{Total_Amortization}}", rows.Sum(x => x.DepreciationExpenses).ToString("N2"));

            ReplaceTag(ws, "{{Total_NetTaxableIncome}}", rows.Sum(x => x.NetTaxableIncome).ToString("N2"));

            // This is the first row after the table. For example, startRow 14 with 5 records gives
            // 19. The empty case counts its single placeholder row.
            int totalLastRow = startRow + (rows.Any() ? rows.Count : 1);

            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.CenterHorizontally = true;
            ws.PageSetup.Margins.Left = 0.3;
            ws.PageSetup.Margins.Right = 0.3;
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;
            ws.PageSetup.PrintAreas.Clear();
            // The print area covers columns 1 to 14, from the top of the sheet down to the row
            // after totalLastRow. That takes in the data and two rows beneath it, e.g. rows 1 to
            // 20 in the example above.
            ws.PageSetup.PrintAreas.Add(1, 1, totalLastRow + 1, 14);

            // The name depends only on tax id and year, so a repeat call for the same pair writes
            // to the same cache path. An empty tax id leaves two adjacent underscores in the name.
            string safeFileName = $"Книга_доходів_витрат_ФОП_{taxId}_{year}.xlsx";
            string filePath = Path.Combine(FileSystem.CacheDirectory, safeFileName);

            workbook.SaveAs(filePath);
            return filePath;
        }

        /// <summary>
        /// Generation must finish first, because the launcher opens the file already saved at the
        /// returned path.
        /// </summary>
        public static async Task GenerateAndOpenAsync(Company company, int year, IncomeBookResultDto data)
        {
            var filePath = await GenerateFileAsync(company, year, data);

            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                Title = $"Книга обліку доходів і витрат ФОП ({year})",
                File = new ReadOnlyFile(filePath)
            });
        }

        /// <summary>
        /// Expense and income columns show only positive amounts as numbers. Zero and negative
        /// amounts both become a centred dash.
        /// </summary>
        private static void SetMoneyCell(IXLCell cell, decimal amount)
        {
            if (amount > 0)
            {
                cell.Value = amount;
                cell.Style.NumberFormat.Format = "#,##0.00";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
            else
            {
                cell.Value = "-";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
        }

        private static void SetSignedMoneyCell(IXLCell cell, decimal amount)
        {
            if (amount != 0)
            {
                cell.Value = amount;
                cell.Style.NumberFormat.Format = "#,##0.00";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
            else
            {
                cell.Value = "-";
                cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
        }

        /// <summary>
        /// Search matches the tag anywhere inside a cell's text, compared ordinally. Every cell
        /// holding the tag is rewritten, and a cell with surrounding text keeps that text.
        /// </summary>
        private static void ReplaceTag(IXLWorksheet ws, string tag, string value)
        {
            foreach (var cell in ws.Search(tag, System.Globalization.CompareOptions.Ordinal, false))
            {
                // Assigning the replaced string makes the cell a text value, even when the
                // inserted value is numeric.
                cell.Value = cell.GetString().Replace(tag, value);
            }
        }
    }
}
