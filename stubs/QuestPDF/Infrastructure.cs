// Stand-in for QuestPDF (not served here): only the types and members PdfExportService calls.
// Infrastructure types: containers, colours, text style, licence type.
using System.Globalization;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    public interface IElement
    {
    }

    public interface IContainer
    {
        IElement? Child { get; set; }
    }

    public interface IDocumentContainer
    {
    }

    public readonly struct Color
    {
        public Color(uint argb)
        {
            Hex = argb;
        }

        public uint Hex { get; }

        internal SKColor ToSkColor() => new(Hex);

        public static implicit operator Color(string value)
        {
            var text = value.TrimStart('#');
            if (text.Length is 3 or 4)
            {
                text = string.Concat(text.Select(c => new string(c, 2)));
            }

            var number = uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return text.Length == 6 ? new Color(0xFF000000 | number) : new Color(number);
        }

        public static implicit operator Color(uint argb) => new(argb);
    }

    public sealed class TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal Color? Color { get; init; }
        internal int? Weight { get; init; }
        internal bool? IsItalic { get; init; }

        internal TextStyle With(float? size = null, string? family = null, Color? color = null, int? weight = null, bool? italic = null) => new()
        {
            Size = size ?? Size,
            Family = family ?? Family,
            Color = color ?? Color,
            Weight = weight ?? Weight,
            IsItalic = italic ?? IsItalic
        };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Family = Family ?? parent.Family,
            Color = Color ?? parent.Color,
            Weight = Weight ?? parent.Weight,
            IsItalic = IsItalic ?? parent.IsItalic
        };
    }
}

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Only stored in this stub and read by nothing, whereas QuestPDF requires it to be set
        /// before generating a document.
        /// </summary>
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
    }
}
