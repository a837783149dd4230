// Stand-in for QuestPDF (not served here): the fluent API PdfExportService calls, building the
// elements in Layout.cs; GeneratePdf writes real PDF pages through SkiaSharp's SKDocument.CreatePdf.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BackgroundElement = QuestPDF.Elements.Background;
using BorderElement = QuestPDF.Elements.Border;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private readonly List<Page> _pages = [];

        private Document()
        {
        }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        internal void AddPage(Page page) => _pages.Add(page);

        /// <summary>
        /// Writes the pages without checking QuestPDF.Settings.License; QuestPDF itself throws when
        /// a document is generated while no licence has been set.
        /// </summary>
        public void GeneratePdf(Stream stream) => PdfWriter.Write(_pages, stream);

        public void GeneratePdf(string filePath)
        {
            using var stream = File.Create(filePath);
            GeneratePdf(stream);
        }

        public byte[] GeneratePdf()
        {
            using var stream = new MemoryStream();
            GeneratePdf(stream);
            return stream.ToArray();
        }
    }

    public static class DocumentContainerExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var descriptor = new PageDescriptor();
            handler(descriptor);
            ((Document)container).AddPage(descriptor.Page);
            return container;
        }
    }

    public sealed class PageDescriptor
    {
        internal Page Page { get; } = new();

        public void Size(PageSize size)
        {
            Page.Width = size.Width;
            Page.Height = size.Height;
        }

        public void Margin(float value)
        {
            Page.MarginLeft = Page.MarginTop = Page.MarginRight = Page.MarginBottom = value;
        }

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Page.DefaultStyle = handler(TextStyle.Default);

        public IContainer Header() => Page.Header;

        public IContainer Content() => Page.Content;

        public IContainer Footer() => Page.Footer;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

        public static TextStyle FontFamily(this TextStyle style, string value) => style.With(family: value);

        public static TextStyle FontColor(this TextStyle style, Color value) => style.With(color: value);
    }

    public sealed class ColumnDescriptor
    {
        internal Column Column { get; } = new();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            Column.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal Row Row { get; } = new();

        public void Spacing(float value) => Row.Spacing = value;

        public IContainer RelativeItem(float size = 1)
        {
            var item = new Container();
            Row.Items.Add((null, size, item));
            return item;
        }

        public IContainer ConstantItem(float size)
        {
            var item = new Container();
            Row.Items.Add((size, 0, item));
            return item;
        }
    }

    public interface ITableCellContainer : IContainer
    {
    }

    internal sealed class TableCellContainer : Container, ITableCellContainer
    {
        public TableCellContainer(TableCell cell)
        {
            Cell = cell;
        }

        public TableCell Cell { get; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<(float? Constant, float Relative)> Columns { get; } = [];

        public void ConstantColumn(float width) => Columns.Add((width, 0));

        public void RelativeColumn(float width = 1) => Columns.Add((null, width));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;

        internal TableCellDescriptor(List<TableCell> cells)
        {
            _cells = cells;
        }

        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            _cells.Add(cell);
            var container = new TableCellContainer(cell);
            cell.Child = container;
            return container;
        }
    }

    public sealed class TableDescriptor
    {
        internal Table Table { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var descriptor = new TableColumnsDefinitionDescriptor();
            handler(descriptor);
            Table.Columns.AddRange(descriptor.Columns);
        }

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

        public ITableCellContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    public static class TableExtensions
    {
        public static ITableCellContainer ColumnSpan(this ITableCellContainer container, uint value)
        {
            ((TableCellContainer)container).Cell.Span = (int)value;
            return container;
        }
    }

    public class TextSpanDescriptor
    {
        internal TextSpanDescriptor(TextSpan span)
        {
            Span = span;
        }

        internal TextSpan Span { get; }

        public TextSpanDescriptor FontSize(float value)
        {
            Span.Style = Span.Style.With(size: value);
            return this;
        }

        public TextSpanDescriptor FontFamily(string value)
        {
            Span.Style = Span.Style.With(family: value);
            return this;
        }

        public TextSpanDescriptor FontColor(Color value)
        {
            Span.Style = Span.Style.With(color: value);
            return this;
        }

        public TextSpanDescriptor SemiBold()
        {
            Span.Style = Span.Style.With(weight: 600);
            return this;
        }

        public TextSpanDescriptor Bold()
        {
            Span.Style = Span.Style.With(weight: 700);
            return this;
        }

        public TextSpanDescriptor Italic(bool value = true)
        {
            Span.Style = Span.Style.With(italic: value);
            return this;
        }
    }

    public sealed class TextDescriptor
    {
        internal Text Text { get; } = new();

        private TextSpanDescriptor Add(SpanKind kind, string text = "")
        {
            var span = new TextSpan { Kind = kind, Text = text };
            Text.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? string.Empty);

        public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber);

        public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages);
    }

    public sealed class ImageDescriptor
    {
        /// <summary>
        /// FitArea and FitWidth do nothing in this stub, unlike QuestPDF, where they set how the
        /// image scales into its space.
        /// </summary>
        public ImageDescriptor FitArea() => this;

        public ImageDescriptor FitWidth() => this;
    }

    public sealed class LineDescriptor
    {
        internal LineDescriptor(Line line)
        {
            Line = line;
        }

        internal Line Line { get; }

        public LineDescriptor LineColor(Color color)
        {
            Line.Color = color;
            return this;
        }
    }

    public static class ElementExtensions
    {
        private static Container Place(IContainer container, Element element)
        {
            if (container.Child is not null)
            {
                throw new InvalidOperationException("QuestPDF stand-in: a container holds only one child.");
            }

            container.Child = element;
            return (Container)container;
        }

        private static IContainer Wrap(IContainer container, Wrapper wrapper)
        {
            wrapper.Outer = Place(container, wrapper);
            wrapper.Content.Owner = wrapper;
            return wrapper.Content;
        }

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Place(container, descriptor.Column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Place(container, descriptor.Row);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Place(container, descriptor.Table);
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var descriptor = new TextDescriptor();
            Place(container, descriptor.Text);
            return descriptor.Span(text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            Place(container, descriptor.Text);
        }

        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
        {
            Place(container, new Image(imageData));
            return new ImageDescriptor();
        }

        public static LineDescriptor LineHorizontal(this IContainer container, float size)
        {
            var line = new Line { Thickness = size };
            Place(container, line);
            return new LineDescriptor(line);
        }

        public static IContainer Height(this IContainer container, float value) => Wrap(container, new FixedHeight { Height = value });

        public static IContainer AlignLeft(this IContainer container) => Wrap(container, new Alignment { Horizontal = 0 });

        public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Alignment { Horizontal = 0.5f });

        public static IContainer AlignRight(this IContainer container) => Wrap(container, new Alignment { Horizontal = 1 });

        public static IContainer AlignTop(this IContainer container) => Wrap(container, new Alignment { Vertical = 0 });

        public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new Alignment { Vertical = 0.5f });

        public static IContainer AlignBottom(this IContainer container) => Wrap(container, new Alignment { Vertical = 1 });

        public static IContainer Padding(this IContainer container, float value) =>
            Wrap(container, new Padding { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingLeft(this IContainer container, float value) => Wrap(container, new Padding { Left = value });

        public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new Padding { Top = value });

        public static IContainer PaddingVertical(this IContainer container, float value) =>
            Wrap(container, new Padding { Top = value, Bottom = value });

        public static IContainer PaddingHorizontal(this IContainer container, float value) =>
            Wrap(container, new Padding { Left = value, Right = value });

        public static IContainer Background(this IContainer container, Color color) => Wrap(container, new Background { Color = color });

        public static IContainer Border(this IContainer container, float value) =>
            Wrap(container, new Border { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new Border { Bottom = value });

        public static IContainer BorderColor(this IContainer container, Color color)
        {
            if (container is Container { Owner: BorderElement border })
            {
                border.Color = color;
                return container;
            }

            return Wrap(container, new Border { Color = color });
        }

        public static IContainer CornerRadius(this IContainer container, float value)
        {
            var owner = (container as Container)?.Owner;
            while (owner is BorderElement or BackgroundElement)
            {
                if (owner is BorderElement border) border.Radius = value;
                if (owner is BackgroundElement background) background.Radius = value;
                owner = (owner as Wrapper)?.Outer?.Owner;
            }

            return container;
        }
    }
}
