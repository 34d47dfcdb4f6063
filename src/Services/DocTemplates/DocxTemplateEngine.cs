/*
 * Fills a Word .docx template by editing a temporary copy of it. The constructor copies the
 * template into the temp folder, opens the copy as a zip in update mode, reads word/document.xml,
 * rejoins placeholders that Word split across runs, and parses the result into an XDocument.
 * ApplyContext, ProcessTable and ProcessTableBlock change only that in-memory XDocument and return
 * the same instance so calls can be chained. Nothing reaches the file until SaveAndGetPath, which
 * erases leftover {{...}} text, overwrites document.xml, closes the archive and returns the temp
 * path, so it must be the last call.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ElbeDor.Services.DocTemplates;

// ============================================================================
// ДВИЖОК ДЛЯ ОПРАЦЮВАННЯ ШАБЛОНІВ WORD (.docx)
// ============================================================================
public class DocxTemplateEngine : IDisposable
{
    private readonly string _tempFilePath;
    private ZipArchive? _zipArchive;
    private readonly ZipArchiveEntry _documentEntry;
    private XDocument _xDoc;
    private bool _isDisposed;

    /// <summary>
    /// Namespace of the w: prefix; table lookups use it to find w:tbl and w:tr elements.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public DocxTemplateEngine(string templatePath, string outputFileNamePrefix = "Doc")
    {
        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException($"Шаблон не знайдено: {templatePath}");
        }

        // The sweep runs in the background without being awaited, and it only deletes files older
        // than 24 hours, so it cannot remove the copy made just below.
        CleanupOldTempFiles(outputFileNamePrefix);

        // The timestamp and GUID make each name unique, and the "prefix_" start is the pattern the
        // sweep matches.
        _tempFilePath = Path.Combine(Path.GetTempPath(), $"{outputFileNamePrefix}_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.docx");
        File.Copy(templatePath, _tempFilePath, true);

        _zipArchive = ZipFile.Open(_tempFilePath, ZipArchiveMode.Update);
        _documentEntry = _zipArchive.GetEntry("word/document.xml")
            ?? throw new InvalidOperationException("Файл word/document.xml відсутній у шаблоні .docx.");

        string xmlContent;
        using (var reader = new StreamReader(_documentEntry.Open(), Encoding.UTF8))
        {
            xmlContent = reader.ReadToEnd();
        }

        // Word can store "{{Name}}" as "{" in one run and "{Name}}" in another, and the string
        // replacements used later would not find a placeholder split like that.
        xmlContent = HealWordBrokenTags(xmlContent);
        _xDoc = XDocument.Parse(xmlContent);
    }

    public DocxTemplateEngine ApplyContext(DocTemplateContext context)
    {
        // The whole document is replaced in as one string, then parsed again; values are escaped
        // so an "&" or "<" in a name keeps the XML well-formed.
        string xmlText = _xDoc.ToString(SaveOptions.DisableFormatting);
        // Keys are matched case-insensitively and a key that is absent from the document changes
        // nothing; EscapeXml turns a null or empty value into "".
        foreach (var (key, value) in context.Variables)
            xmlText = xmlText.Replace("{{" + key + "}}", EscapeXml(value), StringComparison.OrdinalIgnoreCase);
        _xDoc = XDocument.Parse(xmlText);
        return this;
    }

    public DocxTemplateEngine ProcessTable<T>(
        string rowMarkerTag,
        IEnumerable<T> items,
        Action<Dictionary<string, string>, T, int> rowMapper,
        Action<Dictionary<string, string>>? totalMapper = null)
    {
        return ProcessTableBlock(rowMarkerTag, 1, items, rowMapper, totalMapper);
    }

    /// <summary>
    /// Finds the first table row anywhere whose text holds the marker, and takes it plus the
    /// following rows as a template block of rowsPerItem rows. For each item it fills a copy of
    /// that block and inserts all copies where the block was, then deletes the block. For example,
    /// with rowsPerItem 2 and 3 items, six filled rows replace the two template rows. If the marker
    /// is absent the document is unchanged.
    /// </summary>
    public DocxTemplateEngine ProcessTableBlock<T>(
        string rowMarkerTag,
        int rowsPerItem,
        IEnumerable<T> items,
        Action<Dictionary<string, string>, T, int> rowMapper,
        Action<Dictionary<string, string>>? totalMapper = null)
    {
        var allTables = _xDoc.Descendants(W + "tbl").ToList();
        XElement? targetTable = null;
        int startRowIndex = -1;
        // "{{Items}}" becomes "Items", so the marker matches whether or not the caller wrote
        // braces; the row itself must still contain it in braces.
        string cleanMarkerName = rowMarkerTag.Trim('{', '}');

        foreach (var table in allTables)
        {
            var rows = table.Elements(W + "tr").ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                // Value joins the text of every run in the row, so the match works even when the
                // marker spans several w:t elements.
                string rowText = rows[i].Value;
                if (rowText.Contains(rowMarkerTag, StringComparison.OrdinalIgnoreCase) ||
                    rowText.Contains("{{" + cleanMarkerName + "}}", StringComparison.OrdinalIgnoreCase) ||
                    (cleanMarkerName.Equals("name", StringComparison.OrdinalIgnoreCase) && rowText.Contains("{{FullName}}", StringComparison.OrdinalIgnoreCase)))
                {
                    targetTable = table;
                    startRowIndex = i;
                    break;
                }
            }
            if (targetTable != null) break;
        }

        if (targetTable == null || startRowIndex == -1) return this;

        // Take returns fewer rows if the table ends first.
        var blockTemplateRows = targetTable.Elements(W + "tr").ToList()
            .Skip(startRowIndex)
            .Take(rowsPerItem)
            .ToList();

        if (blockTemplateRows.Count == 0) return this;

        string blockTemplateXml = string.Concat(blockTemplateRows.Select(r => r.ToString(SaveOptions.DisableFormatting)));
        // New rows go after the last template row, so they appear in item order at the block's
        // place.
        XElement insertionPoint = blockTemplateRows.Last();

        int counter = 1;
        var newlyGeneratedRowsXml = new List<XElement>();

        foreach (var item in items)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The counter passed to rowMapper is 1-based: 1, 2, 3 ...
            rowMapper(map, item, counter++);

            string parsedXml = blockTemplateXml;
            foreach (var (key, val) in map)
            {
                // The interpolation $"{{{{{key}}}}}" produces the text "{{key}}".
                parsedXml = parsedXml.Replace($"{{{{{key}}}}}", EscapeXml(val), StringComparison.OrdinalIgnoreCase);
            }

            // Wrapping the rows in one root lets a block of several rows parse as a single
            // fragment, and the root binds the w: prefix.
            var rootWrap = XElement.Parse($"<root xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">{parsedXml}</root>");
            newlyGeneratedRowsXml.AddRange(rootWrap.Elements());
        }

        if (newlyGeneratedRowsXml.Any())
        {
            insertionPoint.AddAfterSelf(newlyGeneratedRowsXml);
        }

        // The template rows are removed even when items is empty, so the block disappears and no
        // rows are added.
        foreach (var oldRow in blockTemplateRows)
        {
            oldRow.Remove();
        }

        if (totalMapper != null)
        {
            var allRowsInTable = targetTable.Elements(W + "tr").ToList();
            // The total row is looked up after expansion, within the same table only; just the
            // first matching row is filled.
            var totalRowXml = allRowsInTable.FirstOrDefault(r => r.Value.Contains("{{total", StringComparison.OrdinalIgnoreCase) ||
                                                                 r.Value.Contains("{{TotalAmount", StringComparison.OrdinalIgnoreCase));

            if (totalRowXml != null)
            {
                var totalMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                totalMapper(totalMap);

                string finalTotalXml = totalRowXml.ToString(SaveOptions.DisableFormatting);
                foreach (var (key, val) in totalMap)
                {
                    finalTotalXml = finalTotalXml.Replace($"{{{{{key}}}}}", EscapeXml(val), StringComparison.OrdinalIgnoreCase);
                }

                totalRowXml.ReplaceWith(XElement.Parse(finalTotalXml));
            }
        }

        return this;
    }

    public string SaveAndGetPath()
    {
        string finalXml = _xDoc.ToString(SaveOptions.DisableFormatting);
        // Removes every placeholder that got no value, so no "{{...}}" text is left in the output.
        finalXml = Regex.Replace(finalXml, @"\{\{[^}]+\}\}", "");

        using (var stream = _documentEntry.Open())
        {
            // Truncating first ensures that, when the new XML is shorter than the old, no tail of
            // the old XML remains.
            stream.SetLength(0);
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write(finalXml);
            }
        }

        // Disposing an update-mode archive is what writes the changed entry into the zip on disk;
        // the path is valid only after this.
        _zipArchive?.Dispose();
        _zipArchive = null;

        return _tempFilePath;
    }

    /// <summary>
    /// The first two patterns collapse "{", followed by any tags, then "{" into "{{" (and the same
    /// for "}}"). The loop then strips every tag inside each {{...}} until none is left. For
    /// example, "{{Na&lt;/w:t&gt;&lt;w:t&gt;me}}" becomes "{{Name}}". Because of [^{}], a match
    /// cannot run past a brace into another placeholder.
    /// </summary>
    private static string HealWordBrokenTags(string xml)
    {
        xml = Regex.Replace(xml, @"\{(?:\s*<[^>]+>\s*)*\{", "{{");
        xml = Regex.Replace(xml, @"\}(?:\s*<[^>]+>\s*)*\}", "}}");

        while (Regex.IsMatch(xml, @"\{\{[^{}]*?<[^>]+>[^{}]*?\}\}"))
        {
            xml = Regex.Replace(xml, @"\{\{[^{}]*?<[^>]+>[^{}]*?\}\}", m => Regex.Replace(m.Value, @"<[^>]+>", ""));
        }

        return xml;
    }

    /// <summary>
    /// Escapes a value for the text of a w:t; a "\n" in it becomes a line break (w:br) in the same run.
    /// </summary>
    private static string EscapeXml(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // "&" is replaced first so the entities added after it are not escaped twice; "\r" is
        // dropped so "\r\n" yields one break.
        return input.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&apos;")
                    .Replace("\r", "")
                    .Replace("\n", "</w:t><w:br/><w:t xml:space=\"preserve\">");
    }

    private static void CleanupOldTempFiles(string prefix)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var files = Directory.GetFiles(Path.GetTempPath(), $"{prefix}_*.docx")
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

    /// <summary>
    /// Dispose alone closes the archive without writing the XDocument, so any edits are lost and
    /// the unchanged copy stays in the temp folder until a later sweep.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            _zipArchive?.Dispose();
            _zipArchive = null;
            _isDisposed = true;
        }
    }
}
