/*
 * Turns the first worksheet of an uploaded Excel file of Z reports into preview rows for one
 * company and flags rows that seem to match reports already stored. Parsing first finds a header
 * row by keyword. It then maps columns by normalized header aliases, with fixed positions as a
 * fallback. Each following row is read with tolerant cell readers that return empty text, zero or
 * today's date instead of failing. Structural problems such as no sheet, no data, too few rows or
 * no recognizable rows raise InvalidOperationException; nothing is written to a database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;

namespace ElbeDor.Services;

/// <summary>
/// One parsed row shown for confirmation; IsSelected starts as the opposite of IsDuplicate, so
/// suspected duplicates begin unticked.
/// </summary>
public class ZReportImportPreviewDto
{
    public int CompanyId { get; set; }
    public string RegistrationNumber { get; set; } = "";
    public string FiscalNumber { get; set; } = "";
    public DateTime ReportDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal ReturnAmount { get; set; }
    public bool IsDuplicate { get; set; }
    public bool IsSelected { get; set; }
}

public class ZReportImportService
{
    /// <summary>
    /// existingReports is scanned in memory for every row; a companyId of 0 compares each row
    /// against reports of every company.
    /// </summary>
    public async Task<List<ZReportImportPreviewDto>> ParseZReportsExcelAsync(Stream excelStream, int companyId, List<ElbeDor.Domain.ZReport> existingReports)
    {
        var resultList = new List<ZReportImportPreviewDto>();
        using var memoryStream = new MemoryStream();
        // Copying into memory gives ClosedXML a seekable stream positioned at the start, whatever
        // kind of stream the caller passed.
        await excelStream.CopyToAsync(memoryStream);
        memoryStream.Position = 0;

        using var workbook = new XLWorkbook(memoryStream);
        var ws = workbook.Worksheets.FirstOrDefault();
        if (ws == null)
        {
            throw new InvalidOperationException("Файл Excel порожній або не містить робочих аркушів.");
        }

        var range = ws.RangeUsed();
        if (range == null)
        {
            throw new InvalidOperationException("Обраний аркуш Excel не містить даних.");
        }

        // RowsUsed leaves out blank rows, so indices below count only non-empty rows, and cell
        // numbers are relative to the used range's first column.
        var rows = range.RowsUsed().ToList();
        if (rows.Count < 2)
        {
            throw new InvalidOperationException("Файл містить занадто мало рядків для обробки.");
        }

        // Smart header detection: Look for the header row within the first 10 rows
        int headerRowIndex = -1;
        Dictionary<string, int> colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Only the first ten used rows are searched. The first row whose cleaned headers contain
        // one of the keywords becomes the header row, which skips title lines above the table.
        for (int r = 0; r < Math.Min(10, rows.Count); r++)
        {
            var currentRow = rows[r];
            var currentColMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 1; c <= currentRow.CellCount(); c++)
            {
                var cellVal = currentRow.Cell(c).GetValue<string>();
                var cleanCell = CleanHeaderName(cellVal);
                // When a header name repeats, the first column with that cleaned name wins.
                if (!string.IsNullOrEmpty(cleanCell) && !currentColMap.ContainsKey(cleanCell))
                {
                    currentColMap[cleanCell] = c;
                }
            }

            // Check if this row contains typical ZReport header keywords
            bool hasKeywords = currentColMap.Keys.Any(k =>
                k.Contains("orderdate") || k.Contains("rlzsum") || k.Contains("numfis") ||
                k.Contains("registrationnum") || k.Contains("дата") || k.Contains("сума"));

            if (hasKeywords)
            {
                headerRowIndex = r;
                colMap = currentColMap;
                break;
            }
        }

        // If no headers found, treat the first row as the header row
        if (headerRowIndex == -1)
        {
            // colMap is still empty here because it is filled only when a keyword row is found, so
            // row 0 is mapped instead.
            headerRowIndex = 0;
            var firstRow = rows[0];
            for (int c = 1; c <= firstRow.CellCount(); c++)
            {
                var cellVal = firstRow.Cell(c).GetValue<string>();
                var cleanCell = CleanHeaderName(cellVal);
                if (!string.IsNullOrEmpty(cleanCell) && !colMap.ContainsKey(cleanCell))
                {
                    colMap[cleanCell] = c;
                }
            }
        }

        // Abstract column discovery with high alias coverage
        int colRegNum = FindColumn(colMap, "registrationnum", "regnum", "rronum", "prronum", "каса", "рро", "прро", "фіскальнийномеррро");
        int colFiscalNum = FindColumn(colMap, "numfis", "fiscalnum", "zreportnum", "numdoc", "docnum", "номерzзвіту", "фіскальнийномер");
        int colDate = FindColumn(colMap, "orderdate", "date", "reportdate", "дата", "датазвіту");
        int colTotal = FindColumn(colMap, "rlzsum", "totalsum", "sum", "сума", "виручка", "всього");
        int colCash = FindColumn(colMap, "rlzsumg", "cashsum", "cash", "готівка");
        int colCard = FindColumn(colMap, "rlzsumb", "rlzsuml", "cardsum", "card", "безготівка", "термінал", "картка");
        int colRet = FindColumn(colMap, "retsum", "returnsum", "returns", "повернення");

        // Fallback to positional matching if structural headers are missing but the file is a classic structured report
        if (colRegNum == -1) colRegNum = 1;
        if (colFiscalNum == -1) colFiscalNum = 3;
        if (colDate == -1) colDate = 4;
        if (colTotal == -1) colTotal = 6;
        if (colCash == -1) colCash = 7;
        if (colCard == -1) colCard = 8;
        // Note: the returns column has no positional fallback.

        for (int r = headerRowIndex + 1; r < rows.Count; r++)
        {
            var row = rows[r];

            var regNum = GetFormattedCellValue(row, colRegNum);
            var fiscalNum = GetFormattedCellValue(row, colFiscalNum);
            var totalSum = GetDecimalCellValue(row, colTotal);
            var cashSum = GetDecimalCellValue(row, colCash);
            var cardSum = GetDecimalCellValue(row, colCard);
            var retSum = GetDecimalCellValue(row, colRet);

            // Skip completely empty rows
            if (string.IsNullOrEmpty(regNum) && string.IsNullOrEmpty(fiscalNum) && totalSum == 0)
            {
                continue;
            }

            var reportDate = ParseDateCellValue(row, colDate);
            
            // Prefer the fiscal number, then the registration number
            var fiscalNumberToUse = !string.IsNullOrEmpty(fiscalNum) ? fiscalNum : (!string.IsNullOrEmpty(regNum) ? regNum : "ПРРО");

            // Duplicate check scan
            bool isDuplicate = existingReports.Any(e =>
                (companyId == 0 || e.CompanyId == companyId) &&
                e.ReportDate.Date == reportDate.Date &&
                (e.FiscalNumber == fiscalNumberToUse || e.TotalAmount == totalSum));

            resultList.Add(new ZReportImportPreviewDto
            {
                CompanyId = companyId,
                RegistrationNumber = regNum,
                FiscalNumber = fiscalNumberToUse,
                ReportDate = reportDate,
                TotalAmount = totalSum,
                CashAmount = cashSum,
                CardAmount = cardSum,
                ReturnAmount = retSum,
                IsDuplicate = isDuplicate,
                IsSelected = !isDuplicate
            });
        }

        // Raised when every data row was skipped; the message lists the cleaned headers that were
        // found.
        if (resultList.Count == 0)
        {
            var foundHeaders = string.Join(", ", colMap.Keys);
            throw new InvalidOperationException($"Не вдалося розпізнати дані у файлі. Знайдені заголовки: [{foundHeaders}]");
        }

        return resultList;
    }

    private static string CleanHeaderName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Lowercases with the invariant culture, then strips whitespace, underscores, dashes and
        // other non-word characters while \W keeps Cyrillic letters, so "Дата звіту" becomes
        // "датазвіту" and "Registration_Num" becomes "registrationnum".
        var s = raw.Trim().ToLowerInvariant();
        // Remove spaces, underscores, dash, special chars
        return Regex.Replace(s, @"[\s_\-\W]+", "");
    }

    private static int FindColumn(Dictionary<string, int> colMap, params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            // Aliases are cleaned the same way as headers, so both sides compare in the same form.
            var cleanAlias = CleanHeaderName(alias);
            foreach (var key in colMap.Keys)
            {
                // The first alias with any match wins, so alias order sets priority, and the
                // substring test lets a short alias such as "sum" match longer headers.
                if (key.Equals(cleanAlias, StringComparison.OrdinalIgnoreCase) || key.Contains(cleanAlias))
                {
                    return colMap[key];
                }
            }
        }
        return -1;
    }

    private static string GetFormattedCellValue(IXLRangeRow row, int colIndex)
    {
        // A position outside the row, including the -1 of an unmatched column, gives empty text.
        if (colIndex <= 0 || colIndex > row.CellCount()) return "";
        var cell = row.Cell(colIndex);

        // If cell is numeric, format as integer without decimals
        if (cell.DataType == XLDataType.Number)
        {
            var d = cell.GetDouble();
            // do not use scientific notation. Return raw numeric string.
            return d.ToString("F0", CultureInfo.InvariantCulture);
        }

        return cell.GetValue<string>().Trim();
    }

    private static decimal GetDecimalCellValue(IXLRangeRow row, int colIndex)
    {
        if (colIndex <= 0 || colIndex > row.CellCount()) return 0m;
        var cell = row.Cell(colIndex);

        if (cell.DataType == XLDataType.Number)
        {
            // Numeric cells pass through double, so they keep only double precision.
            return Convert.ToDecimal(cell.GetDouble());
        }

        // Text is normalized before parsing, so "1 234,50" becomes "1234.50" and parses as
        // 1234.50; text that still fails counts as 0.
        var raw = cell.GetValue<string>().Trim().Replace(" ", "").Replace(",", ".");
        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
        {
            return val;
        }
        return 0m;
    }

    private static DateTime ParseDateCellValue(IXLRangeRow row, int colIndex)
    {
        // A missing column or empty text gives today's date instead of an error.
        if (colIndex <= 0 || colIndex > row.CellCount()) return DateTime.Today;
        var cell = row.Cell(colIndex);

        if (cell.DataType == XLDataType.DateTime)
        {
            return cell.GetDateTime();
        }

        if (cell.DataType == XLDataType.Number)
        {
            var d = cell.GetDouble();
            // Numbers strictly between 10000 and 100000 are read as Excel date serials; other
            // numbers, and serials that fail to convert, fall through to text parsing.
            if (d > 10000 && d < 100000)
            {
                try
                {
                    return DateTime.FromOADate(d); // Handle Excel date serial format
                }
                catch { }
            }
        }

        var raw = cell.GetValue<string>().Trim();
        if (string.IsNullOrEmpty(raw)) return DateTime.Today;

        // Custom parsing formats
        var formats = new[] { "yyyy-MM-dd", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy" };
        // The exact formats use the invariant culture, while the fallback TryParse below uses the
        // current culture, so its result depends on machine settings.
        if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            return dt;
        }

        if (DateTime.TryParse(raw, out var fallbackDt))
        {
            return fallbackDt;
        }

        // Text that matches neither parse is also dated today.
        return DateTime.Today;
    }
}
