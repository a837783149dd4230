// Stand-in for QuestPDF (not served here): a small layout engine that measures and draws the
// elements PdfExportService builds, splits columns and tables over pages, and draws through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements
{
    internal sealed class RenderContext
    {
        public SKCanvas? Canvas { get; set; }
        public TextStyle DefaultStyle { get; set; } = TextStyle.Default;
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
    }

    internal sealed class Slice
    {
        public Slice(float height, Action<RenderContext, float, float> draw)
        {
            Height = height;
            Draw = draw;
        }

        public float Height { get; }
        public Action<RenderContext, float, float> Draw { get; }
        public Slice? RepeatHeader { get; set; }
        public bool KeepWithNext { get; set; }
    }

    internal abstract class Element : IElement
    {
        public abstract SKSize Measure(RenderContext ctx, float width, float height);

        public abstract void Draw(RenderContext ctx, float x, float y, float width, float height);

        public virtual List<Slice> Split(RenderContext ctx, float width)
        {
            var height = Measure(ctx, width, float.PositiveInfinity).Height;
            return [new Slice(height, (c, x, y) => Draw(c, x, y, width, height))];
        }
    }

    internal class Container : Element, IContainer
    {
        public IElement? Child { get; set; }

        public Element? Owner { get; set; }

        private Element? Inner => Child as Element;

        public override SKSize Measure(RenderContext ctx, float width, float height) =>
            Inner?.Measure(ctx, width, height) ?? SKSize.Empty;

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            Inner?.Draw(ctx, x, y, width, height);

        public override List<Slice> Split(RenderContext ctx, float width) =>
            Inner?.Split(ctx, width) ?? [];
    }

    internal abstract class Wrapper : Element
    {
        public Container Content { get; } = new();

        public Container? Outer { get; set; }
    }

    internal sealed class Padding : Wrapper
    {
        public float Left, Top, Right, Bottom;

        public override SKSize Measure(RenderContext ctx, float width, float height)
        {
            var size = Content.Measure(ctx, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
            return new SKSize(size.Width + Left + Right, size.Height + Top + Bottom);
        }

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            Content.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));

        public override List<Slice> Split(RenderContext ctx, float width)
        {
            var inner = Content.Split(ctx, Math.Max(0, width - Left - Right));
            if (inner.Count <= 1)
            {
                return base.Split(ctx, width);
            }

            var result = new List<Slice>();
            for (var i = 0; i < inner.Count; i++)
            {
                var slice = inner[i];
                var top = i == 0 ? Top : 0;
                var bottom = i == inner.Count - 1 ? Bottom : 0;
                result.Add(new Slice(slice.Height + top + bottom, (c, x, y) => slice.Draw(c, x + Left, y + top))
                {
                    RepeatHeader = slice.RepeatHeader is { } header
                        ? new Slice(header.Height, (c, x, y) => header.Draw(c, x + Left, y))
                        : null,
                    KeepWithNext = slice.KeepWithNext
                });
            }

            return result;
        }
    }

    internal sealed class Background : Wrapper
    {
        public Color Color;
        public float Radius;

        public override SKSize Measure(RenderContext ctx, float width, float height) => Content.Measure(ctx, width, height);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            using var paint = new SKPaint { Color = Color.ToSkColor(), Style = SKPaintStyle.Fill, IsAntialias = true };
            ctx.Canvas!.DrawRoundRect(new SKRect(x, y, x + width, y + height), Radius, Radius, paint);
            Content.Draw(ctx, x, y, width, height);
        }
    }

    internal sealed class Border : Wrapper
    {
        public float Left, Top, Right, Bottom;
        public Color Color = new(0xFF000000);
        public float Radius;

        public override SKSize Measure(RenderContext ctx, float width, float height) => Content.Measure(ctx, width, height);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            Content.Draw(ctx, x, y, width, height);

            using var paint = new SKPaint { Color = Color.ToSkColor(), IsAntialias = true };
            if (Left == Top && Top == Right && Right == Bottom && Left > 0)
            {
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = Left;
                var half = Left / 2;
                ctx.Canvas!.DrawRoundRect(new SKRect(x + half, y + half, x + width - half, y + height - half), Radius, Radius, paint);
                return;
            }

            paint.Style = SKPaintStyle.Fill;
            if (Top > 0) ctx.Canvas!.DrawRect(x, y, width, Top, paint);
            if (Bottom > 0) ctx.Canvas!.DrawRect(x, y + height - Bottom, width, Bottom, paint);
            if (Left > 0) ctx.Canvas!.DrawRect(x, y, Left, height, paint);
            if (Right > 0) ctx.Canvas!.DrawRect(x + width - Right, y, Right, height, paint);
        }
    }

    internal sealed class FixedHeight : Wrapper
    {
        public float Height;

        public override SKSize Measure(RenderContext ctx, float width, float height) =>
            new(Content.Measure(ctx, width, Height).Width, Height);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            Content.Draw(ctx, x, y, width, Height);
    }

    internal sealed class Alignment : Wrapper
    {
        public float? Horizontal;
        public float? Vertical;

        public override SKSize Measure(RenderContext ctx, float width, float height) => Content.Measure(ctx, width, height);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var size = Content.Measure(ctx, width, height);
            var childWidth = Horizontal is null ? width : Math.Min(width, size.Width);
            var childHeight = Vertical is null ? height : Math.Min(height, size.Height);
            var left = x + (width - childWidth) * (Horizontal ?? 0);
            var top = y + (height - childHeight) * (Vertical ?? 0);
            Content.Draw(ctx, left, top, childWidth, childHeight);
        }

        public override List<Slice> Split(RenderContext ctx, float width) =>
            Horizontal is null && Vertical is null ? Content.Split(ctx, width) : base.Split(ctx, width);
    }

    internal sealed class Line : Element
    {
        public float Thickness;
        public Color Color = new(0xFF000000);

        public override SKSize Measure(RenderContext ctx, float width, float height) => new(width, Thickness);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            using var paint = new SKPaint { Color = Color.ToSkColor(), Style = SKPaintStyle.Fill };
            ctx.Canvas!.DrawRect(x, y, width, Thickness, paint);
        }
    }

    internal sealed class Image : Element
    {
        private readonly SKImage? _image;

        /// <summary>
        /// Bytes that SkiaSharp cannot decode leave the image null, so it measures as zero size and
        /// draws nothing. QuestPDF instead throws when the image data cannot be decoded.
        /// </summary>
        public Image(byte[] bytes)
        {
            _image = SKImage.FromEncodedData(bytes);
        }

        private SKSize Fit(float width, float height)
        {
            if (_image is null || _image.Width == 0 || _image.Height == 0)
            {
                return SKSize.Empty;
            }

            var scale = width / _image.Width;
            if (!float.IsInfinity(height))
            {
                scale = Math.Min(scale, height / _image.Height);
            }

            return new SKSize(_image.Width * scale, _image.Height * scale);
        }

        public override SKSize Measure(RenderContext ctx, float width, float height) => Fit(width, height);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            if (_image is null)
            {
                return;
            }

            var size = Fit(width, height);
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            ctx.Canvas!.DrawImage(_image, new SKRect(x, y, x + size.Width, y + size.Height), paint);
        }
    }

    internal sealed class Column : Element
    {
        public float Spacing;
        public List<Container> Items { get; } = [];

        public override SKSize Measure(RenderContext ctx, float width, float height)
        {
            float maxWidth = 0, total = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var size = Items[i].Measure(ctx, width, float.PositiveInfinity);
                maxWidth = Math.Max(maxWidth, size.Width);
                total += size.Height + (i > 0 ? Spacing : 0);
            }

            return new SKSize(maxWidth, total);
        }

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var top = y;
            foreach (var item in Items)
            {
                var size = item.Measure(ctx, width, float.PositiveInfinity);
                item.Draw(ctx, x, top, width, size.Height);
                top += size.Height + Spacing;
            }
        }

        public override List<Slice> Split(RenderContext ctx, float width)
        {
            var result = new List<Slice>();
            for (var i = 0; i < Items.Count; i++)
            {
                if (i > 0 && Spacing > 0)
                {
                    result.Add(new Slice(Spacing, (_, _, _) => { }));
                }

                result.AddRange(Items[i].Split(ctx, width));
            }

            return result;
        }
    }

    /// <summary>
    /// A row has no Split of its own, so it is always kept on one page as a single slice. QuestPDF
    /// can instead continue a row's items onto the next page.
    /// </summary>
    internal sealed class Row : Element
    {
        public float Spacing;
        public List<(float? Constant, float Relative, Container Content)> Items { get; } = [];

        private float[] Widths(float width)
        {
            var fixedWidth = Items.Sum(x => x.Constant ?? 0) + Spacing * Math.Max(0, Items.Count - 1);
            var weights = Items.Sum(x => x.Constant is null ? x.Relative : 0);
            var free = Math.Max(0, width - fixedWidth);
            return Items.Select(x => x.Constant ?? (weights > 0 ? free * x.Relative / weights : 0)).ToArray();
        }

        public override SKSize Measure(RenderContext ctx, float width, float height)
        {
            var widths = Widths(width);
            float max = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                max = Math.Max(max, Items[i].Content.Measure(ctx, widths[i], height).Height);
            }

            return new SKSize(width, max);
        }

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            var left = x;
            for (var i = 0; i < Items.Count; i++)
            {
                Items[i].Content.Draw(ctx, left, y, widths[i], height);
                left += widths[i] + Spacing;
            }
        }
    }

    internal sealed class TableCell : Container
    {
        public int Span = 1;
    }

    internal sealed class Table : Element
    {
        public List<(float? Constant, float Relative)> Columns { get; } = [];
        public List<TableCell> HeaderCells { get; } = [];
        public List<TableCell> Cells { get; } = [];

        private float[] Widths(float width)
        {
            var fixedWidth = Columns.Sum(x => x.Constant ?? 0);
            var weights = Columns.Sum(x => x.Constant is null ? x.Relative : 0);
            var free = Math.Max(0, width - fixedWidth);
            return Columns.Select(x => x.Constant ?? (weights > 0 ? free * x.Relative / weights : 0)).ToArray();
        }

        private List<List<(TableCell Cell, int Column)>> Rows(List<TableCell> cells)
        {
            var rows = new List<List<(TableCell, int)>>();
            var current = new List<(TableCell, int)>();
            var column = 0;
            foreach (var cell in cells)
            {
                var span = Math.Clamp(cell.Span, 1, Math.Max(1, Columns.Count));
                if (column + span > Columns.Count && current.Count > 0)
                {
                    rows.Add(current);
                    current = [];
                    column = 0;
                }

                current.Add((cell, column));
                column += span;
            }

            if (current.Count > 0)
            {
                rows.Add(current);
            }

            return rows;
        }

        private static float CellWidth(float[] widths, int column, int span) =>
            widths.Skip(column).Take(span).Sum();

        private Slice RowSlice(RenderContext ctx, float[] widths, List<(TableCell Cell, int Column)> row)
        {
            var height = row.Max(x => x.Cell.Measure(ctx, CellWidth(widths, x.Column, x.Cell.Span), float.PositiveInfinity).Height);
            return new Slice(height, (c, x, y) =>
            {
                foreach (var (cell, column) in row)
                {
                    cell.Draw(c, x + widths.Take(column).Sum(), y, CellWidth(widths, column, cell.Span), height);
                }
            });
        }

        public override List<Slice> Split(RenderContext ctx, float width)
        {
            var widths = Widths(width);
            var result = new List<Slice>();
            Slice? header = null;
            foreach (var row in Rows(HeaderCells))
            {
                var slice = RowSlice(ctx, widths, row);
                slice.KeepWithNext = true;
                result.Add(slice);
                header = header is null
                    ? slice
                    : Combine(header, slice);
            }

            foreach (var row in Rows(Cells))
            {
                var slice = RowSlice(ctx, widths, row);
                slice.RepeatHeader = header;
                result.Add(slice);
            }

            return result;
        }

        private static Slice Combine(Slice first, Slice second) =>
            new(first.Height + second.Height, (c, x, y) =>
            {
                first.Draw(c, x, y);
                second.Draw(c, x, y + first.Height);
            });

        public override SKSize Measure(RenderContext ctx, float width, float height) =>
            new(width, Split(ctx, width).Sum(x => x.Height));

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var top = y;
            foreach (var slice in Split(ctx, width))
            {
                slice.Draw(ctx, x, top);
                top += slice.Height;
            }
        }
    }

    internal enum SpanKind
    {
        Text,
        PageNumber,
        TotalPages
    }

    internal sealed class TextSpan
    {
        public SpanKind Kind;
        public string Text = string.Empty;
        public TextStyle Style = new();
    }

    /// <summary>
    /// A text block has no Split of its own, so it stays one unbreakable slice and moves to the
    /// next page whole when it does not fit. QuestPDF instead breaks a paragraph between its lines
    /// across pages.
    /// </summary>
    internal sealed class Text : Element
    {
        public List<TextSpan> Spans { get; } = [];

        private readonly record struct Run(string Text, SKFont Font, SKColor Color, float X);

        private sealed class TextLine
        {
            public List<Run> Runs { get; } = [];
            public float Width;
            public float Ascent;
            public float Height;
        }

        private static readonly Dictionary<(string, int, bool), SKTypeface> Typefaces = new();

        private static SKFont CreateFont(TextStyle style)
        {
            var key = (style.Family ?? "Segoe UI", style.Weight ?? 400, style.IsItalic == true);
            lock (Typefaces)
            {
                if (!Typefaces.TryGetValue(key, out var typeface))
                {
                    typeface = SKTypeface.FromFamilyName(
                        key.Item1,
                        (SKFontStyleWeight)key.Item2,
                        SKFontStyleWidth.Normal,
                        key.Item3 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
                    Typefaces[key] = typeface;
                }

                return new SKFont(typeface, style.Size ?? 12);
            }
        }

        private static float Width(SKFont font, string text)
        {
            using var paint = new SKPaint(font);
            return paint.MeasureText(text);
        }

        private static string Resolve(RenderContext ctx, TextSpan span) => span.Kind switch
        {
            SpanKind.PageNumber => ctx.PageNumber > 0 ? ctx.PageNumber.ToString() : "00",
            SpanKind.TotalPages => ctx.TotalPages > 0 ? ctx.TotalPages.ToString() : "00",
            _ => span.Text
        };

        private static IEnumerable<string> Tokens(string text)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    if (i > start) yield return text[start..i];
                    yield return "\n";
                    start = i + 1;
                }
                else if (text[i] == ' ')
                {
                    yield return text[start..(i + 1)];
                    start = i + 1;
                }
            }

            if (start < text.Length) yield return text[start..];
        }

        private List<TextLine> Layout(RenderContext ctx, float width)
        {
            var lines = new List<TextLine> { new() };

            void Add(string token, SKFont font, SKColor color)
            {
                var line = lines[^1];
                var tokenWidth = Width(font, token);
                if (line.Runs.Count > 0 && line.Width + Width(font, token.TrimEnd()) > width)
                {
                    line = new TextLine();
                    lines.Add(line);
                    token = token.TrimStart();
                    tokenWidth = Width(font, token);
                }

                while (tokenWidth > width && token.Length > 1 && line.Runs.Count == 0)
                {
                    var count = token.Length - 1;
                    while (count > 1 && Width(font, token[..count]) > width) count--;
                    Place(line, token[..count], font, color);
                    line = new TextLine();
                    lines.Add(line);
                    token = token[count..];
                    tokenWidth = Width(font, token);
                }

                Place(line, token, font, color);
            }

            static void Place(TextLine line, string token, SKFont font, SKColor color)
            {
                var metrics = font.Metrics;
                line.Runs.Add(new Run(token, font, color, line.Width));
                line.Width += Width(font, token);
                line.Ascent = Math.Max(line.Ascent, -metrics.Ascent);
                line.Height = Math.Max(line.Height, font.Size * 1.2f);
            }

            foreach (var span in Spans)
            {
                var style = span.Style.Over(ctx.DefaultStyle);
                var font = CreateFont(style);
                var color = (style.Color ?? new Color(0xFF000000)).ToSkColor();
                foreach (var token in Tokens(Resolve(ctx, span)))
                {
                    if (token == "\n")
                    {
                        var previous = lines[^1];
                        if (previous.Height == 0) previous.Height = font.Size * 1.2f;
                        lines.Add(new TextLine());
                        continue;
                    }

                    Add(token, font, color);
                }
            }

            foreach (var line in lines.Where(x => x.Height == 0))
            {
                var font = CreateFont(ctx.DefaultStyle);
                line.Height = font.Size * 1.2f;
                line.Ascent = -font.Metrics.Ascent;
            }

            return lines;
        }

        public override SKSize Measure(RenderContext ctx, float width, float height)
        {
            var lines = Layout(ctx, width);
            return new SKSize(Math.Min(width, lines.Max(x => x.Width)), lines.Sum(x => x.Height));
        }

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var top = y;
            foreach (var line in Layout(ctx, width))
            {
                var baseline = top + (line.Height - line.Ascent) / 2 + line.Ascent * 0.9f;
                foreach (var run in line.Runs)
                {
                    using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
                    ctx.Canvas!.DrawText(run.Text, x + run.X, baseline, run.Font, paint);
                }

                top += line.Height;
            }
        }
    }

    internal sealed class Page
    {
        public float Width = 595.4f;
        public float Height = 842f;
        public float MarginLeft, MarginTop, MarginRight, MarginBottom;
        public TextStyle DefaultStyle = TextStyle.Default;
        public Container Header { get; } = new();
        public Container Content { get; } = new();
        public Container Footer { get; } = new();
    }

    internal static class PdfWriter
    {
        public static void Write(IEnumerable<Page> pages, Stream stream)
        {
            using var document = SKDocument.CreatePdf(stream);
            var planned = new List<(Page Page, float HeaderHeight, float FooterHeight, List<(Slice Slice, float Y)> Slices)>();
            var layout = new RenderContext();

            foreach (var page in pages)
            {
                layout.DefaultStyle = page.DefaultStyle;
                var width = page.Width - page.MarginLeft - page.MarginRight;
                var headerHeight = page.Header.Measure(layout, width, float.PositiveInfinity).Height;
                var footerHeight = page.Footer.Measure(layout, width, float.PositiveInfinity).Height;
                var available = Math.Max(1, page.Height - page.MarginTop - page.MarginBottom - headerHeight - footerHeight);
                var slices = page.Content.Split(layout, width);

                var current = new List<(Slice, float)>();
                float used = 0;
                for (var i = 0; i < slices.Count; i++)
                {
                    var slice = slices[i];
                    var needed = slice.Height + (slice.KeepWithNext && i + 1 < slices.Count ? slices[i + 1].Height : 0);
                    // A slice taller than the available space still goes onto an empty page
                    // (current.Count is 0) and runs past the footer area. QuestPDF instead stops
                    // with a DocumentLayoutException when content can never fit.
                    if (current.Count > 0 && used + needed > available)
                    {
                        planned.Add((page, headerHeight, footerHeight, current));
                        current = [];
                        used = 0;
                        if (slice.RepeatHeader is { } header)
                        {
                            current.Add((header, 0));
                            used = header.Height;
                        }
                    }

                    if (current.Count == 0 && !slice.KeepWithNext && slice.RepeatHeader is null && slice.Height == 0)
                    {
                        continue;
                    }

                    current.Add((slice, used));
                    used += slice.Height;
                }

                planned.Add((page, headerHeight, footerHeight, current));
            }

            var render = new RenderContext { TotalPages = planned.Count };
            for (var index = 0; index < planned.Count; index++)
            {
                var (page, headerHeight, footerHeight, slices) = planned[index];
                var width = page.Width - page.MarginLeft - page.MarginRight;
                render.DefaultStyle = page.DefaultStyle;
                render.PageNumber = index + 1;
                render.Canvas = document.BeginPage(page.Width, page.Height);

                page.Header.Draw(render, page.MarginLeft, page.MarginTop, width, headerHeight);
                var contentTop = page.MarginTop + headerHeight;
                foreach (var (slice, y) in slices)
                {
                    slice.Draw(render, page.MarginLeft, contentTop + y);
                }

                page.Footer.Draw(render, page.MarginLeft, page.Height - page.MarginBottom - footerHeight, width, footerHeight);
                document.EndPage();
            }

            document.Close();
        }
    }
}
