// Stand-in for QuestPDF's layout engine: lays the element tree built by the fluent calls (Fluent.cs) out on pages and
// writes it with PDFsharp. Pages repeat header and footer; content breaks between column items and between table rows
// (table header rows repeat); everything else is kept whole. "Arial" and "Times New Roman" resolve to the Liberation
// fonts (Debian's fonts-liberation), so Cyrillic text prints.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    internal abstract class Element
    {
        protected const double Eps = 0.01;

        /// <summary>Width wanted (at most <paramref name="width"/>) and height of the whole content.</summary>
        public abstract XSize Measure(double width);

        public abstract void Draw(XGraphics g, double x, double y, double width, double height);

        /// <summary>The part that fits into <paramref name="height"/> and the rest for the next page; whole elements only by default.</summary>
        public virtual (Element? Part, Element? Next) Split(double width, double height) =>
            Measure(width).Height <= height + Eps ? (this, null) : (null, this);
    }

    internal class Container : Element, IContainer
    {
        public Element? Child;
        public BoxElement? Owner;

        public override XSize Measure(double width) => Child?.Measure(width) ?? new XSize(0, 0);
        public override void Draw(XGraphics g, double x, double y, double width, double height) => Child?.Draw(g, x, y, width, height);
        public override (Element? Part, Element? Next) Split(double width, double height) => Child?.Split(width, height) ?? (this, null);
    }

    internal sealed class CellSlot : Container, ITableCellContainer
    {
        public int Span = 1;
    }

    /// <summary>One decoration (padding, border, background or alignment) around one child.</summary>
    internal sealed class BoxElement : Element
    {
        public readonly Container Inner = new();
        public Element Child;
        public float PadLeft, PadRight, PadTop, PadBottom, BorderLeft, BorderRight, BorderTop, BorderBottom;
        public string BorderColor = "#000000";
        public string? Background;
        public double? Align;

        public BoxElement() { Inner.Owner = this; Child = Inner; }

        public override XSize Measure(double width)
        {
            var inner = Child.Measure(Math.Max(0, width - PadLeft - PadRight));
            return new XSize(inner.Width + PadLeft + PadRight, inner.Height + PadTop + PadBottom);
        }

        public override void Draw(XGraphics g, double x, double y, double width, double height)
        {
            if (Background != null) g.DrawRectangle(Renderer.Brush(Background), x, y, width, height);
            double w = Math.Max(0, width - PadLeft - PadRight), h = Math.Max(0, height - PadTop - PadBottom), cx = x + PadLeft;
            if (Align is { } align)
            {
                var wanted = Math.Min(w, Child.Measure(w).Width);
                cx += (w - wanted) * align;
                w = wanted;
            }
            Child.Draw(g, cx, y + PadTop, w, h);
            // Borders are centred on the edges, so neighbouring table cells share one line.
            var brush = Renderer.Brush(BorderColor);
            if (BorderTop > 0) g.DrawRectangle(brush, x - BorderLeft / 2, y - BorderTop / 2, width + (BorderLeft + BorderRight) / 2, BorderTop);
            if (BorderBottom > 0) g.DrawRectangle(brush, x - BorderLeft / 2, y + height - BorderBottom / 2, width + (BorderLeft + BorderRight) / 2, BorderBottom);
            if (BorderLeft > 0) g.DrawRectangle(brush, x - BorderLeft / 2, y - BorderTop / 2, BorderLeft, height + (BorderTop + BorderBottom) / 2);
            if (BorderRight > 0) g.DrawRectangle(brush, x + width - BorderRight / 2, y - BorderTop / 2, BorderRight, height + (BorderTop + BorderBottom) / 2);
        }

        public override (Element? Part, Element? Next) Split(double width, double height)
        {
            if (Measure(width).Height <= height + Eps) return (this, null);
            var (part, rest) = Child.Split(Math.Max(0, width - PadLeft - PadRight), height - PadTop - PadBottom);
            return (part == null ? null : With(part), rest == null ? null : With(rest));
        }

        private BoxElement With(Element child)
        {
            var copy = (BoxElement)MemberwiseClone();
            copy.Child = child;
            return copy;
        }
    }

    internal sealed class LineElement(float thickness) : Element
    {
        public override XSize Measure(double width) => new(width, thickness);
        public override void Draw(XGraphics g, double x, double y, double width, double height) =>
            g.DrawRectangle(XBrushes.Black, x, y, width, thickness);
    }

    internal sealed class ColumnElement : Element
    {
        public List<Element> Items = new();

        public override XSize Measure(double width)
        {
            double w = 0, h = 0;
            foreach (var item in Items)
            {
                var size = item.Measure(width);
                w = Math.Max(w, size.Width);
                h += size.Height;
            }
            return new XSize(w, h);
        }

        public override void Draw(XGraphics g, double x, double y, double width, double height)
        {
            foreach (var item in Items)
            {
                var h = item.Measure(width).Height;
                item.Draw(g, x, y, width, h);
                y += h;
            }
        }

        public override (Element? Part, Element? Next) Split(double width, double height)
        {
            double used = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                var h = Items[i].Measure(width).Height;
                if (used + h <= height + Eps) { used += h; continue; }
                var (part, rest) = Items[i].Split(width, height - used);
                var partItems = Items.Take(i).ToList();
                if (part != null) partItems.Add(part);
                if (partItems.Count == 0) return (null, this);
                var restItems = Items.Skip(i + 1).ToList();
                if (rest != null) restItems.Insert(0, rest);
                return (new ColumnElement { Items = partItems }, new ColumnElement { Items = restItems });
            }
            return (this, null);
        }
    }

    internal enum RowItemKind { Relative, Constant, Auto }

    internal sealed class RowElement : Element
    {
        public readonly List<(RowItemKind Kind, float Size, Container Item)> Items = new();

        private double[] Widths(double width)
        {
            var widths = Items.Select(i => i.Kind switch
            {
                RowItemKind.Constant => i.Size,
                RowItemKind.Auto => i.Item.Measure(double.PositiveInfinity).Width,
                _ => 0
            }).ToArray();
            double free = Math.Max(0, width - widths.Sum()), total = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Kind == RowItemKind.Relative && total > 0) widths[i] = free * Items[i].Size / total;
            return widths;
        }

        public override XSize Measure(double width)
        {
            var widths = Widths(width);
            var height = Items.Select((i, n) => i.Item.Measure(widths[n]).Height).DefaultIfEmpty(0).Max();
            return new XSize(Items.Any(i => i.Kind == RowItemKind.Relative) ? width : Math.Min(width, widths.Sum()), height);
        }

        public override void Draw(XGraphics g, double x, double y, double width, double height)
        {
            var widths = Widths(width);
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].Item.Draw(g, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal sealed class TableElement : Element
    {
        public List<(bool Relative, float Size)> Columns = new();
        public List<CellSlot> HeaderCells = new();
        public List<CellSlot> Cells = new();

        private double[] ColumnWidths(double width)
        {
            double free = Math.Max(0, width - Columns.Where(c => !c.Relative).Sum(c => c.Size));
            double total = Columns.Where(c => c.Relative).Sum(c => c.Size);
            return Columns.Select(c => c.Relative ? (total > 0 ? free * c.Size / total : 0) : c.Size).ToArray();
        }

        /// <summary>Row-major placement: a cell that does not fit into what is left of a row starts the next row.</summary>
        private List<List<(CellSlot Cell, int Column)>> Rows(List<CellSlot> cells)
        {
            var rows = new List<List<(CellSlot, int)>>();
            var row = new List<(CellSlot, int)>();
            int column = 0;
            foreach (var cell in cells)
            {
                int span = Math.Min(cell.Span, Columns.Count);
                if (column + span > Columns.Count) { rows.Add(row); row = new(); column = 0; }
                row.Add((cell, column));
                column += span;
            }
            if (row.Count > 0) rows.Add(row);
            return rows;
        }

        private static double CellWidth(double[] widths, CellSlot cell, int column) =>
            widths.Skip(column).Take(cell.Span).Sum();

        private static double RowHeight(double[] widths, List<(CellSlot Cell, int Column)> row) =>
            row.Select(c => c.Cell.Measure(CellWidth(widths, c.Cell, c.Column)).Height).DefaultIfEmpty(0).Max();

        public override XSize Measure(double width)
        {
            var widths = ColumnWidths(width);
            return new XSize(width, Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(widths, r)));
        }

        public override void Draw(XGraphics g, double x, double y, double width, double height)
        {
            var widths = ColumnWidths(width);
            foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
            {
                var h = RowHeight(widths, row);
                foreach (var (cell, column) in row)
                    cell.Draw(g, x + widths.Take(column).Sum(), y, CellWidth(widths, cell, column), h);
                y += h;
            }
        }

        public override (Element? Part, Element? Next) Split(double width, double height)
        {
            var widths = ColumnWidths(width);
            double used = Rows(HeaderCells).Sum(r => RowHeight(widths, r));
            int taken = 0;
            var rows = Rows(Cells);
            foreach (var row in rows)
            {
                used += RowHeight(widths, row);
                if (used > height + Eps) break;
                taken += row.Count;
            }
            if (taken == Cells.Count) return (this, null);
            if (taken == 0) return (null, this);
            return (With(Cells.Take(taken).ToList()), With(Cells.Skip(taken).ToList()));
        }

        private TableElement With(List<CellSlot> cells) => new() { Columns = Columns, HeaderCells = HeaderCells, Cells = cells };
    }

    internal sealed class TextSpan(string text)
    {
        public readonly string Text = text;
        public TextStyle Style = new();
    }

    /// <summary>A paragraph of spans: words wrap at the width, "\n" breaks the line, a word wider than the line breaks between letters.</summary>
    internal sealed class TextElement : Element
    {
        public readonly List<TextSpan> Spans = new();
        public TextStyle Style = new();

        private sealed class Line
        {
            public readonly List<(string Text, XFont Font, XBrush Brush, double X)> Parts = new();
            public double Width, Height, Ascent;
            public bool Wrapped;

            public void Fit(XFont font)
            {
                Height = Math.Max(Height, font.GetHeight());
                Ascent = Math.Max(Ascent, font.CellAscent * font.Size / font.Metrics.UnitsPerEm);
            }

            public void Add(string text, XFont font, XBrush brush, double width)
            {
                Fit(font);
                if (Parts.Count > 0 && Parts[^1].Font == font && Parts[^1].Brush == brush)
                    Parts[^1] = (Parts[^1].Text + text, font, brush, Parts[^1].X);
                else
                    Parts.Add((text, font, brush, Width));
                Width += width;
            }
        }

        private List<Line> Layout(double width)
        {
            var lines = new List<Line> { new() };
            foreach (var span in Spans)
            {
                var style = span.Style.Over(Style).Over(Renderer.PageStyle);
                var font = Renderer.Font(style);
                var brush = Renderer.Brush(style.Color!);
                lines[^1].Fit(font);
                var paragraphs = span.Text.Replace("\r\n", "\n").Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0) { lines.Add(new Line()); lines[^1].Fit(font); }
                    foreach (Match token in Regex.Matches(paragraphs[p], @"\s+|\S+"))
                    {
                        var text = token.Value;
                        var w = Renderer.Width(text, font);
                        var line = lines[^1];
                        if (char.IsWhiteSpace(text[0]))
                        {
                            // Spaces at the start of a wrapped line are dropped.
                            if (!(line.Wrapped && line.Parts.Count == 0)) line.Add(text, font, brush, w);
                            continue;
                        }
                        if (line.Width + w > width + Eps && line.Parts.Count > 0)
                        {
                            lines.Add(line = new Line { Wrapped = true });
                            line.Fit(font);
                        }
                        while (w > width + Eps && text.Length > 1)
                        {
                            int n = 1;
                            while (n < text.Length && Renderer.Width(text[..(n + 1)], font) <= width) n++;
                            line.Add(text[..n], font, brush, Renderer.Width(text[..n], font));
                            text = text[n..];
                            w = Renderer.Width(text, font);
                            lines.Add(line = new Line { Wrapped = true });
                            line.Fit(font);
                        }
                        line.Add(text, font, brush, w);
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// The default Split keeps a paragraph whole, so a paragraph taller than the page makes
        /// Render throw; QuestPDF instead continues the text line by line on the next page.
        /// </summary>
        public override XSize Measure(double width)
        {
            var lines = Layout(width);
            return new XSize(Math.Min(width, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
        }

        public override void Draw(XGraphics g, double x, double y, double width, double height)
        {
            foreach (var line in Layout(width))
            {
                foreach (var (text, font, brush, dx) in line.Parts)
                    g.DrawString(text, font, brush, x + dx, y + line.Ascent);
                y += line.Height;
            }
        }
    }

    internal static class Renderer
    {
        private static readonly TextStyle Defaults = new() { Size = 12, Family = "Arial", Color = "#000000", IsBold = false, IsItalic = false };
        private static readonly ConcurrentDictionary<(string, float, XFontStyleEx), XFont> Fonts = new();
        [ThreadStatic] private static XGraphics? measure;
        [ThreadStatic] private static TextStyle? pageStyle;

        public static TextStyle PageStyle => pageStyle ?? Defaults;

        static Renderer()
        {
            if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            else GlobalFontSettings.FontResolver ??= new LiberationFontResolver();
        }

        public static XFont Font(TextStyle s)
        {
            var style = (s.IsBold == true ? XFontStyleEx.Bold : 0) | (s.IsItalic == true ? XFontStyleEx.Italic : 0);
            return Fonts.GetOrAdd((s.Family!, s.Size!.Value, style), k => new XFont(k.Item1, k.Item2, k.Item3));
        }

        public static double Width(string text, XFont font) =>
            (measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards))
                .MeasureString(text, font).Width;

        public static XBrush Brush(string color)
        {
            var hex = color.TrimStart('#');
            // An eight-digit colour loses its leading alpha byte here, so a translucent colour
            // prints fully opaque; QuestPDF keeps the alpha of an ARGB hex colour.
            if (hex.Length == 8) hex = hex[2..];
            var rgb = Convert.ToInt32(hex, 16);
            return new XSolidBrush(XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF));
        }

        public static void Render(List<PageDescriptor> specs, string path)
        {
            var document = new PdfDocument();
            foreach (var spec in specs)
            {
                pageStyle = spec.Style.Over(Defaults);
                double width = spec.Width - spec.Left - spec.Right;
                double header = spec.HeaderSlot.Measure(width).Height, footer = spec.FooterSlot.Measure(width).Height;
                double content = spec.Height - spec.Top - spec.Bottom - header - footer;
                Element? rest = spec.ContentSlot;
                do
                {
                    var (part, next) = rest.Split(width, content);
                    // In this stub, content that does not fit even on an empty page throws
                    // InvalidOperationException; QuestPDF reports the same case with its own
                    // DocumentLayoutException.
                    if (part == null)
                        throw new InvalidOperationException("The content requires more space than the page has.");
                    var page = document.AddPage();
                    page.Width = XUnit.FromPoint(spec.Width);
                    page.Height = XUnit.FromPoint(spec.Height);
                    using var g = XGraphics.FromPdfPage(page);
                    g.DrawRectangle(Brush(spec.Color), 0, 0, spec.Width, spec.Height);
                    spec.HeaderSlot.Draw(g, spec.Left, spec.Top, width, header);
                    part.Draw(g, spec.Left, spec.Top + header, width, part.Measure(width).Height);
                    spec.FooterSlot.Draw(g, spec.Left, spec.Height - spec.Bottom - footer, width, footer);
                    rest = next;
                }
                while (rest != null);
            }
            document.Save(path);
        }
    }

    /// <summary>Arial → Liberation Sans, Times New Roman → Liberation Serif (metric-compatible, with Cyrillic).</summary>
    internal sealed class LiberationFontResolver : IFontResolver
    {
        private const string Folder = "/usr/share/fonts/truetype/liberation/";

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var family = familyName.Equals("Times New Roman", StringComparison.OrdinalIgnoreCase) ? "LiberationSerif" : "LiberationSans";
            return new FontResolverInfo($"{family}-{(bold ? "Bold" : "")}{(italic ? "Italic" : "")}{(bold || italic ? "" : "Regular")}");
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
    }
}
