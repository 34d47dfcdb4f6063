using ElbeDor.Domain;
using ElbeDor.Services.DocTemplates;
using ElbeDor.Services.Helpers;
using ClosedXML.Excel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Генерація накладної (Видаткова накладна) у форматі Excel (.xlsx) з шаблону.
///
/// Шаблон: Templates/WaybillTemplate.xlsx
/// Заміняє рядки {{tag}} на реальні дані.
/// Якщо документ має кілька товарів — динамічно дублюється таблиця (вставка нових рядків).
///
/// Теги у шаблоні:
///   {{number}}    — номер документа
///   {{date}}      — дата документа dd.MM.yyyy
///   {{contract}}  — опис договору
///   {{sender}}    — повне найменування відправника/постачальника
///   {{receiver}}  — повне найменування платника
///   {{total}}     — підсумок накладної
///
/// Теги рядків накладної (шукаються в межах одного рядка):
///   {{n}}         — номер рядка
///   {{name}}      — найменування товару/послуги
///   {{qty}}       — кількість
///   {{unit}}      — одиниця виміру
///   {{price}}     — ціна
///   {{sum}}       — сума
/// </summary>
public static class WaybillExcelService
{
    public static Task<string> GenerateAsync(PrimaryDocument doc) => GenerateAsync(doc, "WaybillTemplate.xlsx", "Видаткова_накладна");

    /// <summary>
    /// Also fills the invoice (InvoiceExcelService), whose template follows the same contract.
    /// </summary>
    internal static async Task<string> GenerateAsync(PrimaryDocument doc, string templateFileName, string fileNamePrefix)
    {
        // Runs in the background without being awaited, so generation does not wait for the temp
        // directory scan.
        CleanupOldTempFiles(fileNamePrefix);

        var ctx = DocTemplateContext.CreateForPrimaryDocument(doc);

        using var templateStream = await TemplateHelper.GetTemplateStreamAsync(templateFileName);
        using var workbook = new XLWorkbook(templateStream);
        IXLWorksheet ws = workbook.Worksheet(1);

        // 1. Умовно видаляємо рядок договору, якщо поле порожнє
        var contractVal = ctx.Variables.TryGetValue("contract", out var contractRaw) ? contractRaw : "";
        // Only the first {{contract}} cell is handled; its whole row is deleted when the value is
        // empty.
        var contractCell = ws.Search("{{contract}}", CompareOptions.Ordinal, false).FirstOrDefault();
        if (contractCell != null)
        {
            if (string.IsNullOrWhiteSpace(contractVal))
            {
                ws.Row(contractCell.Address.RowNumber).Delete();
            }
            else
            {
                contractCell.Value = contractCell.Value.ToString().Replace("{{contract}}", contractVal);
            }
        }

        // 2. Заміна загальної знижки (рядок видаляється, якщо знижок немає, інакше -X.XX)
        var discCell = ws.Search("{{discount}}", CompareOptions.Ordinal, false).FirstOrDefault();
        if (discCell != null)
        {
            // The discount row is kept if either the document discount or any item discount is
            // non-zero. The amount shown is the sum of both.
            if (doc.DiscountAmount == 0 && doc.Items.All(i => i.DiscountAmount == 0))
            {
                ws.Row(discCell.Address.RowNumber).Delete();
            }
            else
            {
                var totalDiscount = doc.DiscountAmount + doc.Items.Sum(i => i.DiscountAmount);
                discCell.Value = discCell.Value.ToString().Replace("{{discount}}", $"-{totalDiscount:N2}");
            }
        }

        // The {{total}} cell is taken before step 3 fills it, as a range so it follows inserted rows;
        // the discount row of step 8 is placed by it.
        var totalTagRange = ws.Search("{{total}}", CompareOptions.Ordinal, false).FirstOrDefault()?.AsRange();

        // 3. Заміна стандартних тегів загального заголовка та підсумків (крім контрактів, які обробились вище)
        foreach (var (tag, val) in ctx.Variables)
        {
            // The contract tag is skipped because it was already handled above, and its row may no
            // longer exist.
            if (tag.Equals("contract", StringComparison.OrdinalIgnoreCase)) continue;
            ReplaceTag(ws, "{{" + tag + "}}", val);
        }

        // 4. Знаходимо рядок-шаблон для клонування позицій (той що містить {{name}})
        var templateRowIndex = FindRowWithTag(ws, "{{name}}");

        // Returns 0 when the tag is missing; in that case item rows are not filled and the
        // {{n}}..{{sum}} tags are left in the sheet.
        if (templateRowIndex > 0 && doc.Items != null && doc.Items.Any())
        {
            var templateRow = ws.Row(templateRowIndex);

            // 5. Зберігаємо об'єднані комірки шаблонного рядка
            var mergedInRow = ws.MergedRanges
                .Where(r => r.RangeAddress.FirstAddress.RowNumber == templateRowIndex &&
                            r.RangeAddress.LastAddress.RowNumber == templateRowIndex)
                .Select(r => new { StartCol = r.RangeAddress.FirstAddress.ColumnNumber, EndCol = r.RangeAddress.LastAddress.ColumnNumber })
                .ToList();

            // 6. Визначаємо індекси колонок у шаблонному рядку
            int colN = FindColIndexInRow(templateRow, "{{n}}");
            int colName = FindColIndexInRow(templateRow, "{{name}}");
            int colQty = FindColIndexInRow(templateRow, "{{qty}}");
            int colUnit = FindColIndexInRow(templateRow, "{{unit}}");
            int colPrice = FindColIndexInRow(templateRow, "{{price}}");
            int colSum = FindColIndexInRow(templateRow, "{{sum}}");
            // Column indexes are 1-based; 0 means the tag is not in the template row and that
            // column is skipped.
            double baseRowHeight = templateRow.Height > 0 ? templateRow.Height : 20;

            // 7. Заповнюємо перший рядок і вставляємо нові копії для решти позицій
            for (int i = 0; i < doc.Items.Count; i++)
            {
                var item = doc.Items[i];
                IXLRow currentRow;

                int currentRowIdx = templateRowIndex + i;

                if (i == 0)
                {
                    currentRow = templateRow;
                }
                else
                {
                    // Each new row is inserted below the previous item row, so the rows below,
                    // such as the totals, move down by one per item.
                    currentRow = ws.Row(currentRowIdx - 1).InsertRowsBelow(1).First();
                    foreach (var range in mergedInRow)
                    {
                        ws.Range(currentRowIdx, range.StartCol, currentRowIdx, range.EndCol).Merge();
                    }
                }

                // Формуємо найменування (з позначкою знижки, якщо вона є)
                string itemNameExcel = item.Name ?? "";
                if (item.DiscountPercent > 0)
                {
                    itemNameExcel += $" (знижка {item.DiscountPercent:0.##}%)";
                }

                // Динамічна корекція висоти рядка накладної (щоб великі назви не перевищували задану висоту)
                int estimatedLines = 0;
                var splitLines = itemNameExcel.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (var line in splitLines)
                {
                    // Оцінюємо кількість рядків: близько 42 символів на рядок
                    int wraps = (int)Math.Ceiling((double)Math.Max(1, line.Trim().Length) / 42.0);
                    estimatedLines += Math.Max(1, wraps);
                }
                estimatedLines = Math.Max(1, estimatedLines);
                currentRow.Height = Math.Max(baseRowHeight, (double)estimatedLines * 15.5);

                if (colN > 0)
                {
                    var cell = currentRow.Cell(colN);
                    cell.Value = (i + 1).ToString();
                }
                if (colName > 0)
                {
                    var cell = currentRow.Cell(colName);
                    cell.Value = itemNameExcel;
                    cell.Style.Alignment.WrapText = true;
                    cell.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                }
                // G29 prints a decimal without trailing zeros, so 2.500 is shown as 2.5.
                if (colQty > 0) currentRow.Cell(colQty).Value = item.Quantity.ToString("G29");
                if (colUnit > 0) currentRow.Cell(colUnit).Value = item.Unit ?? "шт";
                if (colPrice > 0) currentRow.Cell(colPrice).Value = item.Price.ToString("N2");
                if (colSum > 0) currentRow.Cell(colSum).Value = item.LineTotal.ToString("N2");
            }
        }

        // 8. Додаємо рядок знижки, якщо його не було в шаблоні, але загальна знижка в документі > 0
        if (discCell == null && doc.DiscountAmount > 0)
        {
            // Without a {{total}} cell the "Всього із ПДВ" label is used, and the discount row is
            // inserted above that row.
            var totalCell = totalTagRange?.FirstCell() ??
                            ws.Search("Всього із ПДВ", CompareOptions.Ordinal, false).FirstOrDefault();
            if (totalCell != null)
            {
                int totalRowIdx = totalCell.Address.RowNumber;
                var newDiscRow = ws.Row(totalRowIdx).InsertRowsAbove(1).First();
                newDiscRow.Height = 18;
                
                int sumColIdx = totalCell.Address.ColumnNumber;
                // The label goes one column to the left of the sum, but never before column 1.
                int labelColIdx = Math.Max(1, sumColIdx - 1);
                
                newDiscRow.Cell(labelColIdx).Value = doc.DiscountPercent > 0 ? $"Знижка ({doc.DiscountPercent:0.##}%):" : "Знижка:";
                newDiscRow.Cell(labelColIdx).Style.Font.Bold = true;
                newDiscRow.Cell(labelColIdx).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                
                // This branch shows only the document discount, not the item discounts.
                newDiscRow.Cell(sumColIdx).Value = $"-{doc.DiscountAmount:N2}";
                newDiscRow.Cell(sumColIdx).Style.Font.Bold = true;
                newDiscRow.Cell(sumColIdx).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
        }

        // 9. Принтерні налаштування: A4, портретна, вмістити по ширині на 1 сторінку
        ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;
        ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
        ws.PageSetup.CenterHorizontally = true;
        ws.PageSetup.Margins.Left = 0.35;
        ws.PageSetup.Margins.Right = 0.35;
        ws.PageSetup.Margins.Top = 0.4;
        ws.PageSetup.Margins.Bottom = 0.4;
        // A height of 0 lets the number of pages grow, while the width is fitted to one page.
        ws.PageSetup.FitToPages(1, 0); // 1 сторінка ширина (A4 Portrait), кількість сторінок висоти — авто
        ws.PageSetup.PrintAreas.Clear(); // Прибираємо обмежуючий Print Area

        var safeNum = string.IsNullOrWhiteSpace(doc.DocNumber) ? "б_н" : FileNameHelper.ToSafeFileName(doc.DocNumber);
        string outPath = Path.Combine(Path.GetTempPath(), $"{fileNamePrefix}_{safeNum}_{DateTime.Now:yyyyMMddHHmmss}.xlsx");

        workbook.SaveAs(outPath);

        return outPath;
    }

    // ────────────────────────────────────────────────────────────────
    // PRIVATE HELPERS
    // ────────────────────────────────────────────────────────────────

    private static void ReplaceTag(IXLWorksheet ws, string tag, string? value)
    {
        var cells = ws.Search(tag, CompareOptions.Ordinal, false);
        foreach (var cell in cells)
        {
            cell.Value = cell.Value.ToString().Replace(tag, value ?? "");
        }
    }

    private static int FindRowWithTag(IXLWorksheet ws, string tag)
    {
        var cell = ws.Search(tag, CompareOptions.Ordinal, false).FirstOrDefault();
        return cell?.Address.RowNumber ?? 0;
    }

    private static int FindColIndexInRow(IXLRow row, string tag)
    {
        foreach (var cell in row.CellsUsed())
        {
            var val = cell.Value.ToString();
            if (val.Contains(tag, StringComparison.OrdinalIgnoreCase))
                return cell.Address.ColumnNumber;
        }
        return 0;
    }

    private static void CleanupOldTempFiles(string prefix)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var tempPath = Path.GetTempPath();
                var files = Directory.GetFiles(tempPath, $"{prefix}_*.xlsx");
                foreach (var f in files)
                {
                    var info = new FileInfo(f);
                    // Only workbooks with the same prefix that are older than 24 hours are
                    // deleted. Files that are locked or cannot be accessed are skipped without
                    // error.
                    if ((DateTime.UtcNow - info.CreationTimeUtc).TotalHours > 24)
                    {
                        try { info.Delete(); } catch { }
                    }
                }
            }
            catch { }
        });
    }
}
