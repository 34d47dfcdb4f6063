using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ElbeDor.Domain;
using ElbeDor.Services.DocTemplates;
using ElbeDor.Services.Helpers;

namespace ElbeDor.Services.PdfTemplates
{
    public static class ActExcelService
    {
        public static async Task<string> GenerateAsync(PrimaryDocument doc)
        {
            // Cleanup runs in the background and is not awaited, so generation never waits on it
            // or fails because of it. Only files with this prefix that are older than 24 hours are
            // removed.
            CleanupOldTempFiles("Акт");

            // Единый контекст шаблонизатора: набор полей акта, которые подставляются в теги шаблона ActTemplate.xlsx.
            var ctx = DocTemplateContext.CreateForPrimaryDocument(doc);

            using var templateStream = await TemplateHelper.GetTemplateStreamAsync("ActTemplate.xlsx");
            
            using var wb = new XLWorkbook(templateStream);
            var ws = wb.Worksheet(1);

            // --- 1. Замена базових тегов из единого шаблонизатора (row-aware для {{name}}) ---
            var contractText = ctx.Variables.TryGetValue("contract", out var contractValue) ? contractValue : "";
            var contractCell = ws.Search("{{contract}}").FirstOrDefault();
            if (contractCell != null)
            {
                if (string.IsNullOrWhiteSpace(contractText))
                {
                    // Если основания договора нет, удаляем всю строку (как в ТТН)
                    ws.Row(contractCell.Address.RowNumber).Delete();
                }
                else
                {
                    contractCell.Value = contractCell.Value.ToString().Replace("{{contract}}", contractText);
                }
            }
            // Знижка по рядку(ам): показується лише якщо є знижка, як і загальна.
            var discountCell = ws.Search("{{discount}}").FirstOrDefault();
            if (discountCell != null)
            {
                // The discount row is dropped only when the document discount and every line
                // discount are zero. Otherwise it shows their sum. For example, a document
                // discount of 50 plus line discounts of 10 and 5 gives "-65.00".
                if (doc.DiscountAmount == 0m && doc.Items.All(i => i.DiscountAmount == 0m))
                {
                    ws.Row(discountCell.Address.RowNumber).Delete();
                }
                else
                {
                    var totalDisc = doc.DiscountAmount + doc.Items.Sum(i => i.DiscountAmount);
                    discountCell.Value = discountCell.Value.ToString().Replace("{{discount}}", $"-{totalDisc:N2}");
                }
            }
            // The {{total}} cell is taken before the tags are filled, as a range so it follows inserted
            // rows; the discount row below is placed by it.
            var totalTagRange = ws.Search("{{total}}").FirstOrDefault()?.AsRange();

            // "contract" is skipped here because it was either substituted above or its row no
            // longer exists.
            foreach (var (tag, val) in ctx.Variables)
            {
                if (tag.Equals("contract", StringComparison.OrdinalIgnoreCase)) continue;
                ReplaceTag(ws, "{{" + tag + "}}", val);
            }

            // --- 2. ДИНАМИЧНЫЙ ПЕРЕБОР ТАБЛИЦЫ ${items.field} ---
            int templateRowIndex = FindRowWithTag(ws, "{{name}}");
            // Without a {{name}} tag or without items, the template row is left as it is, with its
            // tags still in place.
            if (templateRowIndex > 0 && doc.Items != null && doc.Items.Any())
            {
                var templateRow = ws.Row(templateRowIndex);

                // Собираем информацию о мержах объединенных ячейках в шаблонной строке
                var mergedCols = ws.MergedRanges
                    .Where(r => r.RangeAddress.FirstAddress.RowNumber == templateRowIndex &&
                                r.RangeAddress.LastAddress.RowNumber == templateRowIndex)
                    .Select(r => new { StartCol = r.RangeAddress.FirstAddress.ColumnNumber,
                                       EndCol   = r.RangeAddress.LastAddress.ColumnNumber })
                    .ToList();

                // Определяем индексы колонок по тегам в шаблонной строке
                int colN     = FindColIndexInRow(templateRow, "{{n}}");
                int colName  = FindColIndexInRow(templateRow, "{{name}}");
                int colQty   = FindColIndexInRow(templateRow, "{{qty}}");
                int colUnit  = FindColIndexInRow(templateRow, "{{unit}}");
                int colPrice = FindColIndexInRow(templateRow, "{{price}}");
                int colSum   = FindColIndexInRow(templateRow, "{{sum}}");

                // When the template row has no explicit height, 20 pt is used as the minimum.
                double templateHeight = templateRow.Height > 0 ? templateRow.Height : 20.0;

                for (int idx = 0; idx < doc.Items.Count; idx++)
                {
                    var item = doc.Items[idx];

                    // Работаем напрямую в строке шаблона, дублируем её под себя - СОХРАНИТ ВНЕШНИЙ ВИД НА 100%
                    IXLRow currentRow;
                    // Items fill consecutive rows starting at the template row. Each new row is
                    // inserted directly below the previous item's row.
                    int targetRowIndex = templateRowIndex + idx;

                    if (idx == 0)
                    {
                        currentRow = templateRow;
                    }
                    else
                    {
                        // Вставляем строку ниже и копируем форматирование
                        currentRow = ws.Row(targetRowIndex - 1).InsertRowsBelow(1).First();

                        // Восстанавливаем Merge объединенных ячеек в новой строке
                        foreach (var col in mergedCols)
                        {
                            ws.Range(targetRowIndex, col.StartCol, targetRowIndex, col.EndCol).Merge();
                        }
                    }

                    // Данные для каждой ячейки
                    string itemName = item.Name ?? "";
                    if (item.DiscountPercent > 0) itemName = $"{itemName} (знижка {item.DiscountPercent:0.##}%)";

                    // Автоподбор высоты строки (гарантирует, что текст не уедет под таблицу)
                    int estimatedLines = 0;
                    // Height is estimated at about 42 characters per line and 15.5 pt per line. An
                    // empty segment still counts as one line. For example, a 100-character name
                    // gives ceil(100/42) = 3 lines, so the height is 46.5 pt unless the template
                    // height is larger.
                    var parts = itemName.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (var part in parts)
                    {
                        int len = Math.Max(1, part.Trim().Length);
                        int lines = (int)Math.Ceiling(len / 42.0);
                        estimatedLines += Math.Max(1, lines);
                    }
                    estimatedLines = Math.Max(1, estimatedLines);
                    currentRow.Height = Math.Max(templateHeight, estimatedLines * 15.5);

                    // Заполняем точечно по вычисленным индексам колонок
                    if (colN > 0)
                    {
                        var cell = currentRow.Cell(colN);
                        cell.Value = (idx + 1).ToString();
                    }
                    if (colName > 0)
                    {
                        var cell = currentRow.Cell(colName);
                        cell.Value = itemName;
                        cell.Style.Alignment.WrapText = true;
                        cell.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                    }
                    if (colQty > 0)
                    {
                        // "G29" drops trailing zeros, so 2.500 becomes "2.5".
                        currentRow.Cell(colQty).Value = item.Quantity.ToString("G29");
                    }
                    if (colUnit > 0)
                    {
                        // A null unit is printed as "послуга".
                        currentRow.Cell(colUnit).Value = item.Unit ?? "послуга";
                    }
                    if (colPrice > 0)
                    {
                        currentRow.Cell(colPrice).Value = item.Price.ToString("N2");
                    }
                    if (colSum > 0)
                    {
                        currentRow.Cell(colSum).Value = item.LineTotal.ToString("N2");
                    }
                }
            }

            // --- Блок Знижки: якщо шаблон не має плейсхолдера {{discount}}, підставляємо рядок
            //     "Знижка" безпосередньо перед рядком "Всього із ПДВ" (drop-in для порожнього блоку).
            if (discountCell == null && doc.DiscountAmount > 0)
            {
                var totalCell = totalTagRange?.FirstCell()
                                ?? ws.Search("Всього із ПДВ").FirstOrDefault();

                if (totalCell != null)
                {
                    int totalRowIdx = totalCell.Address.RowNumber;

                    // Вставляем новый ряд строго над блоком {{total}}
                    var newDiscRow = ws.Row(totalRowIdx).InsertRowsAbove(1).First();
                    newDiscRow.Height = 18.0;

                    // Ячейку под {{total}} используем как якоря суммы, ячейка слева - как подпись
                    int colSum   = totalCell.Address.ColumnNumber;
                    // If the total sits in column 1, the label is clamped to column 1 as well. The
                    // amount written next then overwrites the label in that shared cell.
                    int colLabel = Math.Max(1, colSum - 1);

                    // Текст подписи и суммы вычитания
                    newDiscRow.Cell(colLabel).Value = doc.DiscountPercent > 0
                        ? $"Знижка ({doc.DiscountPercent:0.##}%):"
                        : "Знижка:";
                    newDiscRow.Cell(colLabel).Style.Font.Bold = true;
                    newDiscRow.Cell(colLabel).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);

                    // The value is written as text, so the leading minus and the N2 formatting stay
                    // exactly as written.
                    newDiscRow.Cell(colSum).Value = $"-{doc.DiscountAmount:N2}";
                    newDiscRow.Cell(colSum).Style.Font.Bold = true;
                    newDiscRow.Cell(colSum).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                }
            }

            // --- ПОЛНАЯ И БЕЗОПАСНАЯ НАСТРОЙКА ПЕЧАТИ (FitToPage) ---
            ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.CenterHorizontally = true;

            // Оставляем скромные поля около 10 мм
            ws.PageSetup.Margins.Left = 0.35;
            ws.PageSetup.Margins.Right = 0.35;
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;

            // Вписываем в одну страницу по ширине (wide = 1), высота без ограничения (tall = 0):
            ws.PageSetup.FitToPages(1, 0);

            // Очищаем старые области печати, которые могут скрывать строки
            ws.PageSetup.PrintAreas.Clear();
            var safeInvoiceNum = FileNameHelper.ToSafeFileName(doc.DocNumber);
            // Путь во временной папке с отметкой времени
            string tempPath = Path.Combine(Path.GetTempPath(), $"Акт_{safeInvoiceNum}_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
            wb.SaveAs(tempPath);

            return tempPath;
        }

        // --- Вспомогательные методы ---
        private static void ReplaceTag(IXLWorksheet ws, string tag, string value)
        {
            var cells = ws.Search(tag);
            foreach (var cell in cells)
            {
                var txt = cell.Value.ToString();
                // A null value removes the tag. Every matching cell is replaced, not just the
                // first one.
                cell.Value = txt.Replace(tag, value ?? "");
            }
        }

        /// <summary>Ищет строку, содержащую указанный тег</summary>
        private static int FindRowWithTag(IXLWorksheet ws, string tag)
        {
            var cell = ws.Search(tag).FirstOrDefault();
            // Returns 0 when the tag is absent; callers treat 0 as "not found".
            return cell?.Address.RowNumber ?? 0;
        }

        /// <summary>Ищет индекс колонки в конкретной строке по тегу</summary>
        private static int FindColIndexInRow(IXLRow row, string tag)
        {
            foreach (var cell in row.CellsUsed())
            {
                // The match is case-insensitive and returns the first used cell in the row that
                // contains the tag. Returns 0 when no cell matches, and the column is then
                // skipped.
                if (cell.Value.ToString().Contains(tag, StringComparison.OrdinalIgnoreCase))
                    return cell.Address.ColumnNumber;
            }
            return 0;
        }

        // Чистка: создается временный файл на каждый пользовательский экспорт Акта, не кэшируется.
        // Удаляем Акт_*.xlsx из %TEMP% старше 24 ч при каждом новом экспорте.
        private static void CleanupOldTempFiles(string prefix)
        {
            Task.Run(() =>
            {
                // All errors are swallowed, including those from locked files, so cleanup never
                // interrupts an export.
                try
                {
                    var oldFiles = Directory.GetFiles(Path.GetTempPath(), $"{prefix}_*.xlsx")
                        .Select(f => new FileInfo(f))
                        .Where(f => (DateTime.UtcNow - f.CreationTimeUtc).TotalHours > 24);
                    foreach (var f in oldFiles)
                    {
                        try { f.Delete(); } catch { }
                    }
                }
                catch { }
            });
        }
    }
}
