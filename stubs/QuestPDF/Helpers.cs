// Stand-in for QuestPDF (not served here): page sizes and named colours used by PdfExportService.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class PageSizeExtensions
    {
        public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));

        public static PageSize Portrait(this PageSize size) => new(Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height));
    }

    public static class Colors
    {
        public static Color White => new(0xFFFFFFFF);
        public static Color Black => new(0xFF000000);
        public static Color Transparent => new(0x00000000);
    }
}
