/*
 * Fills an Excel income-book template with a company's header data, one row per day that has
 * income, and monthly, quarterly and cumulative totals, then sets up printing and saves the
 * workbook to the app cache directory, returning its path. Template cells carry placeholder tags
 * in double braces that are found by text search and replaced. Daily rows are inserted above each
 * month's total row, located by its `{{M<n>_Cash}}` tag, so this insertion must happen before the
 * monthly tags are replaced. GenerateAndOpenAsync wraps the generator and hands the saved file to
 * the OS launcher.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using ClosedXML.Excel;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers;

namespace ElbeDor.Services.PdfTemplates
{
    public static class SingleTaxDailyBookExcelService
    {
        /// <summary>
        /// Entries and summaries are grouped by month and quarter numbers alone, while `year` is
        /// used only for the header tag, the file name and the launcher title.
        /// </summary>
        public static async Task<string> GenerateFileAsync(Company company, int year, IncomeBookResultDto data)
        {
            // The workbook is loaded from the template stream, and both are disposed when the
            // method returns.
            using var stream = await TemplateHelper.GetTemplateStreamAsync("IncomeBookDailyTemplate.xlsx");
            using var workbook = new XLWorkbook(stream);

            var ws = workbook.Worksheets.FirstOrDefault() ?? workbook.Worksheet(1);

            // 1. Замена шапки и года
            ReplaceTag(ws, "{{TaxId}}", company.TaxId ?? "");
            // Prefers FullName, then Name, and falls back to an empty string so the tag never
            // stays in the sheet.
            ReplaceTag(ws, "{{FopName}}", company.FullName ?? company.Name ?? "");
            ReplaceTag(ws, "{{Year}}", year.ToString());

            // Order of the summaries does not matter below, because every lookup filters by
            // MonthNumber or QuarterNumber.
            var sortedSummaries = data.MonthlySummaries;

            // --- СТАРТ: РАЗДВИГАЕМ ТАБЛИЦУ И ЗАПОЛНЯЕМ СТРОКИ ПО ДНЯМ ---
            // Идем снизу вверх по месяцам, чтобы вставка строк не сбивала индексы выше
            for (int currentMonth = 12; currentMonth >= 1; currentMonth--)
            {
                // Ищем строку с итогом текущего месяца по тегу итога ячейки Кассы
                string monthTagCash = $"{{{{M{currentMonth}_Cash}}}}";
                // Doubled braces in the interpolated string produce literal braces, so for month
                // 12 the search text is `{{M12_Cash}}`. The search matches cells containing the
                // text with an ordinal comparison, and formulas are not searched.
                var targetTotalCell = ws.Search(monthTagCash, CompareOptions.Ordinal, false).FirstOrDefault();
                // A month whose total row has no cash tag in the template gets no daily rows.
                if (targetTotalCell == null) continue;

                int rowAddr = targetTotalCell.Address.RowNumber;
                // The total row supplies the style and row height for the day rows inserted above
                // it.
                var totalRow = ws.Row(rowAddr);

                // Получаем все записи за этот месяц
                var dailyEntries = data.Entries
                    .Where(e => e.Date.Month == currentMonth && (e.BankAmount > 0 || e.CashAmount > 0 || e.ReturnedAmount > 0))
                    .OrderBy(e => e.Date)
                    .ToList();

                // A day counts only if at least one of its bank, cash or returned amounts is
                // positive, so days with all amounts zero get no row.
                if (!dailyEntries.Any()) continue; // если в месяце пусто, оставляем как есть, теги уберет FormatAmount

                // Раздвигаем лист ровно на столько строк, сколько записей за месяц (вставка выше итога)
                ws.Row(rowAddr).InsertRowsAbove(dailyEntries.Count);

                // After inserting, the blank rows occupy rowAddr onward and the total row moves
                // down by the count; e.g. a total at row 20 with 3 entries leaves data in rows
                // 20–22 and the total at 23. Because months go from December upward, rows for
                // later months sit below and never shift an earlier month's tag row.
                int dataStartRow = rowAddr; // Первая освободившаяся строка под данные
                // Falls back to a height of 20 when the total row reports no positive height.
                double rowHeight = totalRow.Height > 0 ? totalRow.Height : 20;

                // Заливаем каждый день в свою строку
                for (int i = 0; i < dailyEntries.Count; i++)
                {
                    var dayEntry = dailyEntries[i];
                    var currentRow = ws.Row(dataStartRow + i);
                    currentRow.Height = rowHeight;

                    // Daily income is cash plus bank minus returns; e.g. 1000 + 500 − 200 gives
                    // 1300, while a zero or negative result is shown as "-".
                    decimal dayDir = dayEntry.CashAmount + dayEntry.BankAmount - dayEntry.ReturnedAmount;

                    // Колонка А: Дата
                    currentRow.Cell(1).Style = totalRow.Cell(1).Style;
                    // The style is copied from the bold total row, so bold is switched off for the
                    // day rows.
                    currentRow.Cell(1).Style.Font.SetBold(false); 
                    // The date is written as a text string in day.month.year form, not as an Excel
                    // date value.
                    currentRow.Cell(1).Value = dayEntry.Date.ToString("dd.MM.yyyy");
                    currentRow.Cell(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);

                    // Колонка B: Нал
                    ApplyValueToCell(currentRow.Cell(2), totalRow.Cell(2), dayEntry.CashAmount);

                    // Колонка C: Безнал
                    ApplyValueToCell(currentRow.Cell(3), totalRow.Cell(3), dayEntry.BankAmount);

                    // Колонка D: Возврат
                    ApplyValueToCell(currentRow.Cell(4), totalRow.Cell(4), dayEntry.ReturnedAmount);

                    // Колонка E: Дохід
                    ApplyValueToCell(currentRow.Cell(5), totalRow.Cell(5), dayDir);

                    // Колонка F: Безоплатное
                    currentRow.Cell(6).Style = totalRow.Cell(6).Style;
                    currentRow.Cell(6).Style.Font.SetBold(false);
                    // The free-of-charge column is always a dash for daily rows.
                    currentRow.Cell(6).Value = "-"; 
                    currentRow.Cell(6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);

                    // Колонка G: Сумма
                    ApplyValueToCell(currentRow.Cell(7), totalRow.Cell(7), dayEntry.TotalDayAmount);

                    // Колонка H: Примечания
                    currentRow.Cell(8).Style = totalRow.Cell(8).Style;
                    currentRow.Cell(8).Style.Font.SetBold(false);
                    // Styled but empty, so the notes column keeps the table's borders and fonts.
                    currentRow.Cell(8).Value = "";

                    // Колонка I: Б/розр
                    currentRow.Cell(9).Style = totalRow.Cell(9).Style;
                    currentRow.Cell(9).Style.Font.SetBold(false);
                    // Same as the notes column: style copied, value left blank.
                    currentRow.Cell(9).Value = "";
                }
            }
            // --- КОНЕЦ: ЗАПОЛНЕНИЯ СТРОК ПО ДНЯМ ---

            // 2. Расчет кварталов и годов
            decimal q1Cash = sortedSummaries.Where(x => x.QuarterNumber == 1).Sum(x => x.CashTotal);
            // Each quarter sums the monthly summaries with that QuarterNumber, and summaries with
            // a number outside 1–4 are ignored.
            decimal q2Cash = sortedSummaries.Where(x => x.QuarterNumber == 2).Sum(x => x.CashTotal);
            decimal q3Cash = sortedSummaries.Where(x => x.QuarterNumber == 3).Sum(x => x.CashTotal);
            decimal q4Cash = sortedSummaries.Where(x => x.QuarterNumber == 4).Sum(x => x.CashTotal);

            decimal q1Bank = sortedSummaries.Where(x => x.QuarterNumber == 1).Sum(x => x.BankTotal);
            decimal q2Bank = sortedSummaries.Where(x => x.QuarterNumber == 2).Sum(x => x.BankTotal);
            decimal q3Bank = sortedSummaries.Where(x => x.QuarterNumber == 3).Sum(x => x.BankTotal);
            decimal q4Bank = sortedSummaries.Where(x => x.QuarterNumber == 4).Sum(x => x.BankTotal);

            decimal q1Returned = sortedSummaries.Where(x => x.QuarterNumber == 1).Sum(x => x.ReturnedTotal);
            decimal q2Returned = sortedSummaries.Where(x => x.QuarterNumber == 2).Sum(x => x.ReturnedTotal);
            decimal q3Returned = sortedSummaries.Where(x => x.QuarterNumber == 3).Sum(x => x.ReturnedTotal);
            decimal q4Returned = sortedSummaries.Where(x => x.QuarterNumber == 4).Sum(x => x.ReturnedTotal);

            decimal q1Adj = sortedSummaries.Where(x => x.QuarterNumber == 1).Sum(x => x.AdjustedIncome);
            decimal q2Adj = sortedSummaries.Where(x => x.QuarterNumber == 2).Sum(x => x.AdjustedIncome);
            decimal q3Adj = sortedSummaries.Where(x => x.QuarterNumber == 3).Sum(x => x.AdjustedIncome);
            decimal q4Adj = sortedSummaries.Where(x => x.QuarterNumber == 4).Sum(x => x.AdjustedIncome);

            decimal q1Total = sortedSummaries.Where(x => x.QuarterNumber == 1).Sum(x => x.TotalAmount);
            decimal q2Total = sortedSummaries.Where(x => x.QuarterNumber == 2).Sum(x => x.TotalAmount);
            decimal q3Total = sortedSummaries.Where(x => x.QuarterNumber == 3).Sum(x => x.TotalAmount);
            decimal q4Total = sortedSummaries.Where(x => x.QuarterNumber == 4).Sum(x => x.TotalAmount);

            decimal h1Cash = q1Cash + q2Cash;
            // Totals are cumulative: with quarters 100, 200, 50 and 0, the half-year is 300, nine
            // months 350 and the year 350.
            decimal m9Cash = h1Cash + q3Cash;
            decimal yearCash = m9Cash + q4Cash;

            decimal h1Bank = q1Bank + q2Bank;
            decimal m9Bank = h1Bank + q3Bank;
            decimal yearBank = m9Bank + q4Bank;

            decimal h1Returned = q1Returned + q2Returned;
            decimal m9Returned = h1Returned + q3Returned;
            decimal yearReturned = m9Returned + q4Returned;

            decimal h1Adj = q1Adj + q2Adj;
            decimal m9Adj = h1Adj + q3Adj;
            decimal yearAdj = m9Adj + q4Adj;

            decimal h1Total = q1Total + q2Total;
            decimal m9Total = h1Total + q3Total;
            decimal yearTotal = m9Total + q4Total;

            // Проставляем месячные итоги
            for (int i = 1; i <= 12; i++)
            {
                // A missing month yields zeros, which FormatAmount turns into "-". If a month
                // appears twice, only its first summary is used.
                var m = sortedSummaries.FirstOrDefault(x => x.MonthNumber == i);

                decimal cash = m?.CashTotal ?? 0;
                decimal bank = m?.BankTotal ?? 0;
                decimal returned = m?.ReturnedTotal ?? 0;
                decimal adj = m?.AdjustedIncome ?? 0;
                decimal totalM = m?.TotalAmount ?? 0;

                string tagCash = $"{{{{M{i}_Cash}}}}";
                string tagBank = $"{{{{M{i}_Bank}}}}";
                string tagReturned = $"{{{{M{i}_Returned}}}}";
                string tagAdj = $"{{{{M{i}_Adj}}}}";
                string tagFree = $"{{{{M{i}_Free}}}}";
                // Produces `{{M3}}` for month 3; it cannot match inside `{{M3_Cash}}` because the
                // closing braces differ.
                string tagTotal = $"{{{{M{i}}}}}";

                // The monthly tags now sit in total rows that were pushed down by the inserted day
                // rows. Because ReplaceTag searches the whole sheet, the shift does not matter.
                ReplaceTag(ws, tagCash, FormatAmount(cash));
                ReplaceTag(ws, tagBank, FormatAmount(bank));
                ReplaceTag(ws, tagReturned, FormatAmount(returned));
                ReplaceTag(ws, tagAdj, FormatAmount(adj));
                ReplaceTag(ws, tagFree, "-");
                ReplaceTag(ws, tagTotal, FormatAmount(totalM));
            }

            // Проставляем кварталы
            ReplaceTag(ws, "{{Q1_Cash}}", FormatAmount(q1Cash));
            ReplaceTag(ws, "{{Q2_Cash}}", FormatAmount(q2Cash));
            ReplaceTag(ws, "{{H1_Cash}}", FormatAmount(h1Cash));
            ReplaceTag(ws, "{{Q3_Cash}}", FormatAmount(q3Cash));
            ReplaceTag(ws, "{{M9Total_Cash}}", FormatAmount(m9Cash));
            // Both the underscore and the space spelling are replaced; a spelling the template
            // lacks simply matches no cells.
            ReplaceTag(ws, "{{M9Total Cash}}", FormatAmount(m9Cash));
            ReplaceTag(ws, "{{Q4_Cash}}", FormatAmount(q4Cash));
            ReplaceTag(ws, "{{Q4 Cash}}", FormatAmount(q4Cash));
            ReplaceTag(ws, "{{Year_Cash}}", FormatAmount(yearCash));
            ReplaceTag(ws, "{{Year Cash}}", FormatAmount(yearCash));

            ReplaceTag(ws, "{{Q1_Bank}}", FormatAmount(q1Bank));
            ReplaceTag(ws, "{{Q2_Bank}}", FormatAmount(q2Bank));
            ReplaceTag(ws, "{{H1_Bank}}", FormatAmount(h1Bank));
            ReplaceTag(ws, "{{Q3_Bank}}", FormatAmount(q3Bank));
            ReplaceTag(ws, "{{M9Total_Bank}}", FormatAmount(m9Bank));
            ReplaceTag(ws, "{{M9Total Bank}}", FormatAmount(m9Bank));
            ReplaceTag(ws, "{{Q4_Bank}}", FormatAmount(q4Bank));
            ReplaceTag(ws, "{{Q4 Bank}}", FormatAmount(q4Bank));
            ReplaceTag(ws, "{{Year_Bank}}", FormatAmount(yearBank));
            ReplaceTag(ws, "{{Year Bank}}", FormatAmount(yearBank));

            ReplaceTag(ws, "{{Q1_Returned}}", FormatAmount(q1Returned));
            ReplaceTag(ws, "{{Q2_Returned}}", FormatAmount(q2Returned));
            ReplaceTag(ws, "{{H1_Returned}}", FormatAmount(h1Returned));
            ReplaceTag(ws, "{{Q3_Returned}}", FormatAmount(q3Returned));
            ReplaceTag(ws, "{{M9Total_Returned}}", FormatAmount(m9Returned));
            ReplaceTag(ws, "{{Q4_Returned}}", FormatAmount(q4Returned));
            ReplaceTag(ws, "{{Year_Returned}}", FormatAmount(yearReturned));

            string[] zeroFreeKeys = { "Q1", "Q2", "H1", "Q3", "M9Total", "Q4", "Year" };
            // Five braces on each side yield literal double braces around the key, e.g.
            // `{{Q1_Free}}`.
            foreach (var key in zeroFreeKeys) ReplaceTag(ws, $"{{{{{key}_Free}}}}", "-");

            ReplaceTag(ws, "{{Q1_Adj}}", FormatAmount(q1Adj));
            ReplaceTag(ws, "{{Q2_Adj}}", FormatAmount(q2Adj));
            ReplaceTag(ws, "{{H1_Adj}}", FormatAmount(h1Adj));
            ReplaceTag(ws, "{{Q3_Adj}}", FormatAmount(q3Adj));
            ReplaceTag(ws, "{{M9Total_Adj}}", FormatAmount(m9Adj));
            ReplaceTag(ws, "{{Q4_Adj}}", FormatAmount(q4Adj));
            ReplaceTag(ws, "{{Year_Adj}}", FormatAmount(yearAdj));

            ReplaceTag(ws, "{{Q1}}", FormatAmount(q1Total));
            ReplaceTag(ws, "{{Q2}}", FormatAmount(q2Total));
            ReplaceTag(ws, "{{H1}}", FormatAmount(h1Total));
            ReplaceTag(ws, "{{Q3}}", FormatAmount(q3Total));
            ReplaceTag(ws, "{{M9Total}}", FormatAmount(m9Total));
            ReplaceTag(ws, "{{Q4}}", FormatAmount(q4Total));
            // `{{YearTotal}}` is not caught by the earlier `{{Year}}` replacement, because a
            // search for `{{Year}}` needs `}}` right after `Year`.
            ReplaceTag(ws, "{{YearTotal}}", FormatAmount(yearTotal));

            // --- КОНФИГУРАЦИЯ АВТОРАЗМЕТКИ (Чтобы таблица печаталась без ручных подгонок) ---
            
            // Ищем, где у нас окончилась таблица (после вставки строк)
            int lastUsedRow = ws.LastRowUsed()?.RowNumber() ?? 45;

            // 1. Ориентация — книжная
            ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;

            // 2. Размер бумаги — A4
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;

            // 3. Центрирование
            ws.PageSetup.CenterHorizontally = true; // Автоматический центр листа по горизонтали

            // 4. Поля страницы (Компактные: 0.3 / 0.3 / 0.4 / 0.4 дюйма)
            ws.PageSetup.Margins.Left = 0.3;
            // Margin values are in inches, matching the comment above.
            ws.PageSetup.Margins.Right = 0.3;
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;

            // 5. ОБЛАСТЬ ПЕЧАТИ (когда строки раздвинулись, она сама подтянется до последней строки)
            ws.PageSetup.PrintAreas.Clear();
            // Печатаем с шапки (первой строки) до последней заполненной строки
            ws.PageSetup.PrintAreas.Add(1, 1, lastUsedRow, 9); // Колонки A(1) по I(9)
            // ----------------------------------------------------------------------------------

            string fileName = $"Книга_доходів_ФОП_3група_{company.TaxId}_{year}.xlsx";
            // The name depends only on TaxId and year, so repeated runs for the same company and
            // year target the same path in the app cache directory.
            string filePath = Path.Combine(FileSystem.CacheDirectory, fileName);
            // The workbook is saved before the stream and workbook are disposed at the end of the
            // method.
            workbook.SaveAs(filePath);

            return filePath;
        }

        // ================================
        // УТИЛИТЫ
        // ================================

        private static void ApplyValueToCell(IXLCell targetCell, IXLCell sourceCell, decimal amount)
        {
            // Копируем стиль из строки итога и снимаем жирность
            targetCell.Style = sourceCell.Style;
            // Cleared after the style copy, because the copied total-row style is bold.
            targetCell.Style.Font.SetBold(false);
            
            if (amount > 0)
            {
                // Positive amounts are written as text with two decimals and group separators from
                // the current culture, e.g. 1234.5 becomes "1,234.50" under an English culture.
                targetCell.Value = amount.ToString("N2");
            }
            else
            {
                // Zero and negative amounts both show as a dash.
                targetCell.Value = "-";
            }
            targetCell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        }

        private static string FormatAmount(decimal val)
        {
            // Follows the same rule as ApplyValueToCell, so totals and daily rows display
            // consistently: two-decimal text for positive values and "-" for anything else.
            return val > 0 ? val.ToString("N2") : "-"; 
        }

        private static void ReplaceTag(IXLWorksheet ws, string tag, string value)
        {
            // Finds every cell whose text contains the tag, using an ordinal comparison.
            var cells = ws.Search(tag, CompareOptions.Ordinal, false);
            
            foreach (var cell in cells)
            {
                string text = cell.GetString();
                // Only the tag substring is replaced, so text around it in the same cell is kept,
                // and the cell ends up holding a string.
                cell.Value = text.Replace(tag, value);
            }
        }

        // --- 3. ФОНОВОЕ СОХРАНЕНИЕ И ОТКРЫТИЕ ---
        public static async Task GenerateAndOpenAsync(Company company, int year, IncomeBookResultDto data)
        {
            // The file is fully generated and saved before the launcher is asked to open it.
            string filePath = await GenerateFileAsync(company, year, data);
            // Passes the saved path as a read-only file to the platform's default handler, with a
            // title naming the year.
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                Title = $"Книга обліку доходів ФОП 3 група ({year})",
                File = new ReadOnlyFile(filePath)
            });
        }
    }
}
