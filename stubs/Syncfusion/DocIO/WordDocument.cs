// Stand-in for Syncfusion DocIO (Syncfusion.DocIO, Syncfusion.DocIO.DLS): the members the program's *DocxService
// classes call — open a .docx, replace text, find text and split it into its own run, walk a section's tables and
// clone/insert/remove rows, save. Works on the file itself with DocumentFormat.OpenXml; one section stands for the body.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO
{
    /// <summary>
    /// Holds only two of the library's many format values, and neither the constructor nor Save
    /// looks at them.
    /// </summary>
    public enum FormatType { Docx, Word2013 }
}

namespace Syncfusion.DocIO.DLS
{
    using Syncfusion.DocIO;

    /// <summary>
    /// Only None and Single, where the library's enum has many more underline styles; the getter
    /// below reports any other underline as None.
    /// </summary>
    public enum UnderlineStyle { None = 0, Single = 1 }

    public sealed class WordDocument : IDisposable
    {
        private readonly MemoryStream _buffer = new();
        private readonly WordprocessingDocument _package;

        /// <summary>
        /// Unlike DocIO, which also reads other formats such as .doc, this stub ignores formatType
        /// and always opens the stream as a .docx package.
        /// </summary>
        public WordDocument(Stream stream, FormatType formatType)
        {
            stream.CopyTo(_buffer);
            _buffer.Position = 0;
            _package = WordprocessingDocument.Open(_buffer, true);
        }

        private W.Body Body => _package.MainDocumentPart!.Document!.Body!;

        /// <summary>
        /// Always one section wrapping the whole body, whereas DocIO gives one section per section
        /// break; each read builds a new list and wrapper.
        /// </summary>
        public List<WSection> Sections => [new WSection(Body)];

        // Body, headers and footers, paragraph by paragraph; a match may span several runs of one paragraph.
        public int Replace(string given, string replace, bool caseSensitive, bool wholeWord)
        {
            var main = _package.MainDocumentPart!;
            var roots = new List<OpenXmlElement> { Body };
            roots.AddRange(main.HeaderParts.Select(h => (OpenXmlElement)h.Header!));
            roots.AddRange(main.FooterParts.Select(f => (OpenXmlElement)f.Footer!));
            return roots.SelectMany(r => r.Descendants<W.Paragraph>()).ToList()
                .Sum(p => WParagraph.Replace(p, given, replace, caseSensitive, wholeWord));
        }

        public TextSelection? Find(string given, bool caseSensitive, bool wholeWord)
        {
            foreach (var p in Body.Descendants<W.Paragraph>())
            {
                var at = WParagraph.Matches(WParagraph.TextOf(p), given, caseSensitive, wholeWord).FirstOrDefault(-1);
                if (at >= 0) return new TextSelection(p, at, given.Length);
            }
            return null;
        }

        /// <summary>
        /// formatType is ignored here too, so the output is always a .docx package whatever format
        /// is asked for.
        /// </summary>
        public void Save(Stream stream, FormatType formatType)
        {
            _package.Save();
            using var copy = new MemoryStream();
            _package.Clone(copy).Dispose();
            copy.Position = 0;
            copy.CopyTo(stream);
        }

        public void Dispose()
        {
            _package.Dispose();
            _buffer.Dispose();
        }
    }

    public sealed class WSection
    {
        private readonly W.Body _body;
        internal WSection(W.Body body) => _body = body;
        public List<WTable> Tables => _body.Elements<W.Table>().Select(t => new WTable(t)).ToList();
    }

    public sealed class WTable
    {
        internal WTable(W.Table table) => Rows = new WRowCollection(table);
        public WRowCollection Rows { get; }
    }

    public sealed class WRowCollection
    {
        private readonly W.Table _table;
        internal WRowCollection(W.Table table) => _table = table;
        private List<W.TableRow> List => _table.Elements<W.TableRow>().ToList();

        public int Count => List.Count;
        public WTableRow this[int index] => new(List[index]);

        public void Insert(int index, WTableRow row)
        {
            var rows = List;
            if (index < rows.Count) rows[index].InsertBeforeSelf(row.Element);
            else if (rows.Count > 0) rows[^1].InsertAfterSelf(row.Element);
            else _table.Append(row.Element);
        }

        public void Remove(WTableRow row) => row.Element.Remove();
    }

    public sealed class WTableRow
    {
        internal readonly W.TableRow Element;
        internal WTableRow(W.TableRow row) => Element = row;
        public WTableRow Clone() => new((W.TableRow)Element.CloneNode(true));
        public List<WTableCell> Cells => Element.Elements<W.TableCell>().Select(c => new WTableCell(c)).ToList();
    }

    public sealed class WTableCell
    {
        private readonly W.TableCell _cell;
        internal WTableCell(W.TableCell cell) => _cell = cell;
        public List<WParagraph> Paragraphs => _cell.Elements<W.Paragraph>().Select(p => new WParagraph(p)).ToList();
    }

    public sealed class WParagraph
    {
        private readonly W.Paragraph _p;
        internal WParagraph(W.Paragraph p)
        {
            _p = p;
            ChildEntities = new EntityCollection(p);
        }

        public EntityCollection ChildEntities { get; }
        public string Text => TextOf(_p);
        public int Replace(string given, string replace, bool caseSensitive, bool wholeWord) => Replace(_p, given, replace, caseSensitive, wholeWord);

        internal static List<W.Text> Texts(W.Paragraph p) =>
            p.Descendants<W.Text>().Where(t => t.Ancestors<W.Paragraph>().First() == p).ToList();

        internal static string TextOf(W.Paragraph p) => string.Concat(Texts(p).Select(t => t.Text));

        internal static IEnumerable<int> Matches(string text, string given, bool caseSensitive, bool wholeWord)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int at = given.Length == 0 ? -1 : text.IndexOf(given, cmp); at >= 0; at = text.IndexOf(given, at + given.Length, cmp))
            {
                bool whole = (at == 0 || !char.IsLetterOrDigit(text[at - 1])) &&
                             (at + given.Length == text.Length || !char.IsLetterOrDigit(text[at + given.Length]));
                if (!wholeWord || whole) yield return at;
            }
        }

        // Puts the replacement into the text node where the match starts and cuts the matched part out of the
        // following nodes; "\n" in the value becomes a line break.
        internal static int Replace(W.Paragraph p, string given, string replace, bool caseSensitive, bool wholeWord)
        {
            var texts = Texts(p);
            var matches = Matches(string.Concat(texts.Select(t => t.Text)), given, caseSensitive, wholeWord).ToList();
            for (int m = matches.Count - 1; m >= 0; m--)
            {
                var (first, firstOffset) = Locate(texts, matches[m]);
                var (last, lastOffset) = Locate(texts, matches[m] + given.Length - 1);
                string tail = texts[last].Text[(lastOffset + 1)..];
                for (int i = first + 1; i <= last; i++) SetText(texts[i], i == last ? tail : "");
                SetText(texts[first], texts[first].Text[..firstOffset] + replace + (first == last ? tail : ""));
            }
            foreach (var t in texts.Where(t => t.Text.Contains('\n')))
            {
                var lines = t.Text.Replace("\r", "").Split('\n');
                SetText(t, lines[0]);
                OpenXmlElement after = t;
                foreach (var line in lines.Skip(1))
                {
                    after = after.InsertAfterSelf(new W.Break());
                    after = after.InsertAfterSelf(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve });
                }
            }
            return matches.Count;
        }

        internal static (int Index, int Offset) Locate(List<W.Text> texts, int position)
        {
            for (int i = 0; i < texts.Count; i++)
            {
                if (position < texts[i].Text.Length) return (i, position);
                position -= texts[i].Text.Length;
            }
            throw new ArgumentOutOfRangeException(nameof(position));
        }

        internal static void SetText(W.Text t, string value)
        {
            t.Text = value;
            t.Space = SpaceProcessingModeValues.Preserve;
        }
    }

    public sealed class EntityCollection
    {
        private readonly W.Paragraph _p;
        internal EntityCollection(W.Paragraph p) => _p = p;
        private List<OpenXmlElement> Items => _p.ChildElements.Where(e => e is not W.ParagraphProperties).ToList();

        public int IndexOf(WTextRange entity) => Items.IndexOf(entity.Run);
        public void RemoveAt(int index) => Items[index].Remove();

        public void Insert(int index, WTextRange entity)
        {
            var items = Items;
            if (index < items.Count) items[index].InsertBeforeSelf(entity.Run);
            else _p.Append(entity.Run);
        }
    }

    public sealed class TextSelection
    {
        private readonly W.Paragraph _p;
        private readonly int _start, _length;
        internal TextSelection(W.Paragraph p, int start, int length) => (_p, _start, _length) = (p, start, length);

        // Gathers the selected text into one text node, then splits its run so that the selection is a run of its own.
        public WTextRange GetAsOneRange()
        {
            var texts = WParagraph.Texts(_p);
            var (first, offset) = WParagraph.Locate(texts, _start);
            var (last, lastOffset) = WParagraph.Locate(texts, _start + _length - 1);
            string selected = string.Concat(texts.Select(t => t.Text))[_start..(_start + _length)];
            string tail = texts[last].Text[(lastOffset + 1)..];
            for (int i = first + 1; i <= last; i++) WParagraph.SetText(texts[i], i == last ? tail : "");
            var t = texts[first];
            var run = (W.Run)t.Parent!;
            WParagraph.SetText(t, t.Text[..offset] + selected + (first == last ? tail : ""));
            string after = t.Text[(offset + _length)..];

            var selectedRun = NewRun(run, selected);
            var afterRun = NewRun(run, after);
            foreach (var rest in t.ElementsAfter().ToList()) { rest.Remove(); afterRun.Append(rest); }
            WParagraph.SetText(t, t.Text[..offset]);
            run.InsertAfterSelf(selectedRun).InsertAfterSelf(afterRun);
            if (!HasContent(afterRun)) afterRun.Remove();
            if (!HasContent(run)) run.Remove();
            return new WTextRange(selectedRun);
        }

        private static W.Run NewRun(W.Run like, string text)
        {
            var r = new W.Run();
            if (like.RunProperties != null) r.RunProperties = (W.RunProperties)like.RunProperties.CloneNode(true);
            r.Append(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
            return r;
        }

        private static bool HasContent(W.Run r) =>
            r.ChildElements.Any(e => e is not W.RunProperties && !(e is W.Text x && x.Text.Length == 0));
    }

    public sealed class WTextRange
    {
        internal readonly W.Run Run;
        internal WTextRange(W.Run run) => Run = run;
        public WTextRange(WordDocument document) : this(new W.Run(new W.Text { Space = SpaceProcessingModeValues.Preserve })) { }

        public string Text
        {
            get => string.Concat(Run.Elements<W.Text>().Select(t => t.Text));
            set
            {
                foreach (var t in Run.Elements<W.Text>().Skip(1).ToList()) t.Remove();
                var text = Run.GetFirstChild<W.Text>() ?? Run.AppendChild(new W.Text());
                WParagraph.SetText(text, value);
            }
        }

        public WCharacterFormat CharacterFormat => new(Run);
        public WParagraph OwnerParagraph => new(Run.Ancestors<W.Paragraph>().First());

        public void ApplyCharacterFormat(WCharacterFormat format) =>
            Run.RunProperties = (W.RunProperties?)format.Run.RunProperties?.CloneNode(true);
    }

    public sealed class WCharacterFormat
    {
        internal readonly W.Run Run;
        internal WCharacterFormat(W.Run run) => Run = run;

        public UnderlineStyle UnderlineStyle
        {
            get => Run.RunProperties?.Underline?.Val?.Value == W.UnderlineValues.Single ? UnderlineStyle.Single : UnderlineStyle.None;
            set
            {
                var props = Run.RunProperties ??= new W.RunProperties();
                props.Underline = value == UnderlineStyle.Single ? new W.Underline { Val = W.UnderlineValues.Single } : null;
            }
        }
    }
}
