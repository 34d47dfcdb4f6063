// Stand-in for QuestPDF (the fluent PDF layout library): the part of its public surface that the program's
// PDF templates and MauiProgram use, under QuestPDF's own namespaces. Layout and output are in Layout.cs (PDFsharp).
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>A plain setting; nothing checks it.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Centimetre }

    public interface IContainer { }

    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    /// <summary>Text style; unset fields inherit from the enclosing style (page → text block → span).</summary>
    public record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Family = Family ?? parent.Family, Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold, IsItalic = IsItalic ?? parent.IsItalic
        };
    }
}

namespace QuestPDF.Helpers
{
    public record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);

        public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Darken1 = "#757575";
        }

        public static class Green
        {
            public const string Lighten5 = "#E8F5E9";
            public const string Darken1 = "#43A047";
            public const string Darken2 = "#388E3C";
        }
    }
}

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }

        public void GeneratePdf(string filePath) => Renderer.Render(pages, filePath);
    }

    public class PageDescriptor
    {
        internal float Width = 595.28f, Height = 841.89f, Left, Right, Top, Bottom;
        internal string Color = Colors.White;
        internal TextStyle Style = new();
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) { Width = size.Width; Height = size.Height; }
        public void Margin(float value, Unit unit = Unit.Point) => Left = Right = Top = Bottom = value * unit.Points();
        public void MarginLeft(float value, Unit unit = Unit.Point) => Left = value * unit.Points();
        public void MarginRight(float value, Unit unit = Unit.Point) => Right = value * unit.Points();
        public void MarginTop(float value, Unit unit = Unit.Point) => Top = value * unit.Points();
        public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = value * unit.Points();
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
        public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
    }

    public class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();

        public IContainer Item()
        {
            var item = new Container();
            Element.Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal readonly RowElement Element = new();

        private IContainer Add(RowItemKind kind, float size)
        {
            var item = new Container();
            Element.Items.Add((kind, size, item));
            return item;
        }

        public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
        public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
        public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(bool Relative, float Size)> Columns = new();

        public void ConstantColumn(float width) => Columns.Add((false, width));
        public void RelativeColumn(float size = 1) => Columns.Add((true, size));
    }

    public class TableCellDescriptor
    {
        internal readonly List<CellSlot> Cells = new();

        public ITableCellContainer Cell()
        {
            var cell = new CellSlot();
            Cells.Add(cell);
            return cell;
        }
    }

    public class TableDescriptor
    {
        internal readonly TableElement Element = new();
        private readonly TableCellDescriptor body = new();

        internal TableDescriptor() => Element.Cells = body.Cells;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var columns = new TableColumnsDefinitionDescriptor();
            handler(columns);
            Element.Columns = columns.Columns;
        }

        public void Header(Action<TableCellDescriptor> handler)
        {
            var header = new TableCellDescriptor();
            handler(header);
            Element.HeaderCells = header.Cells;
        }

        public ITableCellContainer Cell() => body.Cell();
    }

    public class TextSpanDescriptor
    {
        private readonly TextSpan span;

        internal TextSpanDescriptor(TextSpan span) => this.span = span;

        public TextSpanDescriptor FontSize(float size) { span.Style = span.Style with { Size = size }; return this; }
        public TextSpanDescriptor FontColor(string color) { span.Style = span.Style with { Color = color }; return this; }
        public TextSpanDescriptor Bold() { span.Style = span.Style with { IsBold = true }; return this; }
        public TextSpanDescriptor Italic() { span.Style = span.Style with { IsItalic = true }; return this; }
    }

    public class TextDescriptor
    {
        internal readonly TextElement Element = new();

        public TextSpanDescriptor Span(string? text)
        {
            var span = new TextSpan(text ?? "");
            Element.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.Style = style(Element.Style);
    }

    public static class ContainerExtensions
    {
        internal static float Points(this Unit unit) => unit == Unit.Centimetre ? 28.3465f : 1f;

        private static IContainer Box(IContainer container, Action<BoxElement> set)
        {
            var box = new BoxElement();
            set(box);
            ((Container)container).Child = box;
            // Each wrapper replaces whatever child the container already had. QuestPDF throws a
            // DocumentComposeException when a single-child container gets a second child. The same
            // silent replacement applies to Column, Row, Table, Text and LineHorizontal.
            return box.Inner;
        }

        public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) =>
            Box(c, b => b.PadLeft = b.PadRight = b.PadTop = b.PadBottom = value * unit.Points());
        public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) =>
            Box(c, b => b.PadTop = b.PadBottom = value * unit.Points());
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Box(c, b => b.PadTop = value * unit.Points());
        public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Box(c, b => b.PadBottom = value * unit.Points());
        public static IContainer Border(this IContainer c, float width) => Box(c, b => b.BorderLeft = b.BorderRight = b.BorderTop = b.BorderBottom = width);
        public static IContainer BorderBottom(this IContainer c, float width) => Box(c, b => b.BorderBottom = width);
        public static IContainer Background(this IContainer c, string color) => Box(c, b => b.Background = color);
        public static IContainer AlignCenter(this IContainer c) => Box(c, b => b.Align = 0.5);
        public static IContainer AlignRight(this IContainer c) => Box(c, b => b.Align = 1);

        /// <summary>Colours the border set by the preceding Border/BorderBottom call.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (((Container)c).Owner is { } box) box.BorderColor = color;
            return c;
        }

        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint columns)
        {
            ((CellSlot)c).Span = (int)Math.Max(1, columns);
            return c;
        }

        public static void LineHorizontal(this IContainer c, float thickness) => ((Container)c).Child = new LineElement(thickness);

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            ((Container)c).Child = column.Element;
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            ((Container)c).Child = row.Element;
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            ((Container)c).Child = table.Element;
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var descriptor = new TextDescriptor();
            ((Container)c).Child = descriptor.Element;
            return descriptor.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            ((Container)c).Child = descriptor.Element;
        }
    }
}
