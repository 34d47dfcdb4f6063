using System.Data;
using System.Text;
using ExcelDataReader;

namespace ElbeDor.Services.BankParsers;

public static class TabularFileReader
{
    /// <summary>
    /// Turns a statement file into rows of trimmed text cells, every row padded to the same width.
    /// Null or empty input gives an empty matrix.
    /// </summary>
    public static RawTableMatrix Read(byte[] fileBytes, string fileExtension)
    {
        // Регистрируем провайдеры кодировок для корректного декодирования
        // Windows-1251, KOI8-R и других кодировок (ExcelDataReader / OLD Excel .xls)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var result = new RawTableMatrix();
        if (fileBytes == null || fileBytes.Length == 0) return result;

        // fileExtension must not be null, since this call is outside any try.
        string ext = fileExtension.ToLowerInvariant().Trim();
        
        // 1. Пробуем открыть как Excel (.xlsx или .xls)
        if (ext.Contains("xls"))
        {
            // Any exception, or a workbook with no non-blank rows, falls through to parsing the
            // same bytes as delimited text.
            try
            {
                using var stream = new MemoryStream(fileBytes);
                using var reader = ExcelReaderFactory.CreateReader(stream);
                
                while (reader.Read())
                {
                    var rowValues = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.GetValue(i);
                        
                        // СПЕЦИАЛЬНАЯ ОБРАБОТКА ДАТ:
                        // ExcelDataReader сам распознает дату 08.01.2026
                        // Но для нашего LLM надежнее всего сразу форматировать её в стандартный формат 
                        // который 100% примет любой AI
                        if (value is DateTime dt)
                        {
                            rowValues.Add(dt.ToString("dd.MM.yyyy"));
                        }
                        else
                        {
                            rowValues.Add(value?.ToString()?.Trim() ?? string.Empty);
                        }
                    }
                    
                    // Rows whose cells are all blank are dropped, so row positions need not match
                    // the sheet.
                    if (rowValues.Any(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        result.Rows.Add(rowValues);
                    }
                }

                if (result.Rows.Any())
                {
                    return NormalizeMatrix(result);
                }
            }
            catch
            {
                // Если ExcelDataReader упал, пробуем как CSV
            }
        }

        // 2. Читаем как текст (CSV / TXT) с поддержкой кириллицы
        string content = Encoding.UTF8.GetString(fileBytes).Replace("\0", "");
        
        // Bytes that are not valid UTF-8 decode to U+FFFD, so the whole file is decoded again as
        // code page 1251. This relies on the provider registered above.
        if (content.Contains("\uFFFD")) // Кракозябры = не UTF8, это 1251 или KOI8-R
        {
            try
            {
                content = Encoding.GetEncoding(1251).GetString(fileBytes).Replace("\0", "");
            }
            catch { }
        }

        // "\r\n" comes first so a Windows line break counts as one break, not two. Empty lines are
        // discarded.
        var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return result;

        // One delimiter is used for the whole file. It is tab if any line has a tab, else ';' if
        // any line has one, else ','.
        char delimiter = lines.FirstOrDefault(l => l.Contains('\t')) != null ? '\t' : 
                        (lines.FirstOrDefault(l => l.Contains(';')) != null ? ';' : ',');

        foreach (var line in lines)
        {
            // Quotes, spaces and tabs are stripped only at the ends of each cell.
            var parts = SplitRespectingQuotes(line, delimiter).Select(c => c.Trim('"', ' ', '\t')).ToList();
            if (parts.Any(c => !string.IsNullOrWhiteSpace(c)))
            {
                result.Rows.Add(parts);
            }
        }

        return NormalizeMatrix(result);
    }

    /// <summary>
    /// Text of a bank's own text export: UTF-8 or UTF-16 by their byte order mark, else strict
    /// UTF-8, else code page 1251 (the caller registers the code-pages provider); NUL characters
    /// are removed.
    /// </summary>
    internal static string DecodeText(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
        try { return reader.ReadToEnd().Replace("\0", ""); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1251).GetString(bytes).Replace("\0", ""); }
    }

    internal static List<string> SplitRespectingQuotes(string line, char delimiter)
    {
        // A delimiter inside a quoted cell stays part of that cell; quote characters are kept.
        var cells = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"' && (inQuotes || string.IsNullOrWhiteSpace(current.ToString()) || (line[i - 1] == '"' && current.ToString().TrimStart().StartsWith('"'))))
            {
                inQuotes = !inQuotes;
            }
            if (ch == delimiter && !inQuotes)
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        cells.Add(current.ToString());
        return cells;
    }

    private static RawTableMatrix NormalizeMatrix(RawTableMatrix matrix)
    {
        // Short rows get empty strings appended until they reach TotalColumns. Longer rows are
        // left as they are.
        int maxCol = matrix.TotalColumns;
        foreach (var row in matrix.Rows)
        {
            while (row.Count < maxCol) row.Add(string.Empty);
        }
        return matrix;
    }
}
