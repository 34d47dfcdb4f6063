/*
 * Fills an Excel template through ClosedXML. The constructor loads the template into memory and
 * chooses a unique temp output path, but it does not create that file. ApplyContext and
 * ProcessTable edit the workbook and return the same instance for chaining, and SaveAndGetPath
 * writes the workbook to the path. Each construction also starts a background sweep that deletes
 * same-prefix .xlsx files older than 24 hours.
 */
using System.Text;
using ClosedXML.Excel;

namespace ElbeDor.Services.DocTemplates;

// ============================================================================
// ДВИЖОК ДЛЯ ОПРАЦЮВАННЯ ШАБЛОНІВ ЕКСЕЛЬ (.xlsx)
// ============================================================================
public class XlsxTemplateEngine : IDisposable
{
    private readonly XLWorkbook _workbook;
    private readonly string _tempFilePath;
    private bool _isDisposed;

    public XlsxTemplateEngine(string templatePath, string outputFileNamePrefix = "Report")
    {
        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException($"Excel шаблон не знайдено: {templatePath}");
        }

        CleanupOldTempFiles(outputFileNamePrefix);

        _tempFilePath = Path.Combine(Path.GetTempPath(), $"{outputFileNamePrefix}_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.xlsx");
        _workbook = new XLWorkbook(templatePath);
    }

    /// <summary>
    /// Масово замінює ключі моделей DocTemplateContext у текстових комірках Excel.
    /// </summary>
    public XlsxTemplateEngine ApplyContext(DocTemplateContext context)
    {
        foreach (var ws in _workbook.Worksheets)
        {
            // Only text cells are scanned, and only those containing "{{" are rewritten, by the
            // context's own ReplaceInText.
            foreach (var cell in ws.CellsUsed(c => c.DataType == XLDataType.Text))
            {
                string text = cell.GetString();
                if (text.Contains("{{"))
                {
                    cell.Value = context.ReplaceInText(text);
                }
            }
        }
        return this;
    }

    /// <summary>
    /// Розгортає динамічні рядки таблиці, починаючи з рядка-маркера.
    /// </summary>
    public XlsxTemplateEngine ProcessTable<T>(
        string rowMarkerTag,
        IEnumerable<T> items,
        Action<Dictionary<string, string>, T, int> rowMapper,
        int worksheetIndex = 1)
    {
        // ClosedXML numbers worksheets from 1, so the default is the first sheet.
        var ws = _workbook.Worksheet(worksheetIndex);
        var list = items.ToList();
        // With no items the method returns early, so the marker row stays with its placeholders;
        // the Word engine removes it instead.
        if (!list.Any()) return this;

        // The marker is matched exactly as given, with no brace normalization, and only the first
        // matching cell counts.
        var markerCell = ws.CellsUsed().FirstOrDefault(c => c.GetString().Contains(rowMarkerTag, StringComparison.OrdinalIgnoreCase));
        if (markerCell == null) return this;

        int startRow = markerCell.Address.RowNumber;
        var templateRow = ws.Row(startRow);

        if (list.Count > 1)
        {
            // One template row plus Count-1 inserted rows gives one row per item; for example, 3
            // items use rows startRow to startRow+2.
            templateRow.InsertRowsBelow(list.Count - 1);

            for (int i = 1; i < list.Count; i++)
            {
                foreach (var templateCell in templateRow.CellsUsed())
                {
                    // Only the values of used template cells are copied into the new rows.
                    ws.Cell(startRow + i, templateCell.Address.ColumnNumber).Value = templateCell.Value;
                }
            }
        }

        for (int i = 0; i < list.Count; i++)
        {
            var targetRow = ws.Row(startRow + i);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each row gets its own map, and the counter is 1-based.
            rowMapper(map, list[i], i + 1);

            foreach (var cell in targetRow.Cells())
            {
                string text = cell.GetString();
                if (text.Contains("{{"))
                {
                    foreach (var (key, val) in map)
                    {
                        // Values go in as plain cell text, so they need no escaping, unlike the
                        // Word engine.
                        text = text.Replace($"{{{{{key}}}}}", val, StringComparison.OrdinalIgnoreCase);
                    }
                    cell.Value = text;
                }
            }
        }

        return this;
    }

    public string SaveAndGetPath()
    {
        // Each call writes the workbook's current state to the same path.
        _workbook.SaveAs(_tempFilePath);
        return _tempFilePath;
    }

    private static void CleanupOldTempFiles(string prefix)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var files = Directory.GetFiles(Path.GetTempPath(), $"{prefix}_*.xlsx")
                    .Select(f => new FileInfo(f))
                    .Where(f => (DateTime.UtcNow - f.CreationTimeUtc).TotalHours > 24);

                foreach (var file in files)
                {
                    try { file.Delete(); } catch { }
                }
            }
            catch { }
        });
    }

    public void Dispose()
    {
        if (!_isDisposed)
        {
            _workbook?.Dispose();
            _isDisposed = true;
        }
    }
}
