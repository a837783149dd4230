/*
 * Binding converters for display, registered in the application resources. Convert formats the
 * types each converter recognises and passes any other value through unchanged. ConvertBack parses
 * strings and returns the input unchanged when parsing fails. The number and currency converters
 * both round through NumberPrecision. The brush converter handles both agent type and agent status
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using QuateVel.Core.Defaults;
using QuateVel.Core.Enums;
using QuateVel.Services;
using QuateVel.Services.Localization;

namespace QuateVel.App.Converters;

public sealed class DateDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only DateOnly and DateTime are formatted by DateTimeFormatter. Null and every other type
        // come back as they were.
        return value switch
        {
            DateOnly date => DateTimeFormatter.ToDisplay(date),
            DateTime dateTime => DateTimeFormatter.ToDisplay(dateTime),
            _ => value,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The text is validated first. A DateOnly or DateOnly? target receives the parsed
        // DateOnly, while any other target gets the result of re-parsing the same text with
        // ParseDisplay.
        if (value is string text && DateTimeFormatter.TryParseDisplayDate(text, out var parsed))
        {
            return targetType == typeof(DateOnly) || targetType == typeof(DateOnly?)
                ? parsed
                : DateTimeFormatter.ParseDisplay(text);
        }

        return value;
    }
}

public sealed class NumberDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A boxed int parameter is used as is, and a string parameter is parsed; otherwise the
        // default precision applies. For example, ConverterParameter "2" yields format "F2", so
        // 3.14159m displays as "3.14" with the binding culture's decimal separator.
        var digits = parameter as int? ?? (int.TryParse(parameter as string, out var given) ? given : NumberPrecision.DecimalDigits);
        return value switch
        {
            decimal decimalValue => decimalValue.ToString($"F{digits}", culture),
            double doubleValue => doubleValue.ToString($"F{digits}", culture),
            float floatValue => floatValue.ToString($"F{digits}", culture),
            _ => value,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // NumberStyles.Number accepts sign, thousands and decimal separators for the binding
        // culture but no currency symbol. A decimal is returned whatever the target type.
        if (value is string text && decimal.TryParse(text, NumberStyles.Number, culture, out var parsed))
        {
            return NumberPrecision.Round(parsed);
        }

        return value;
    }
}

public sealed class CurrencyDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Double and float are converted to decimal before rounding. Convert.ToDecimal throws
        // OverflowException for NaN, infinity or magnitudes beyond decimal's range. The currency
        // code is always DefaultCurrencyCode.
        return value switch
        {
            decimal decimalValue => CurrencyFormatter.Format(NumberPrecision.Round(decimalValue), CurrencyFormatter.DefaultCurrencyCode),
            double doubleValue => CurrencyFormatter.Format(NumberPrecision.Round(System.Convert.ToDecimal(doubleValue, culture)), CurrencyFormatter.DefaultCurrencyCode),
            float floatValue => CurrencyFormatter.Format(NumberPrecision.Round(System.Convert.ToDecimal(floatValue, culture)), CurrencyFormatter.DefaultCurrencyCode),
            _ => value,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string text)
        {
            // "₺" is stripped because NumberStyles.Number rejects currency symbols. For example,
            // "₺ 1.250,50" under tr-TR becomes "1.250,50" and parses to 1250.50. Any other symbol
            // makes parsing fail, and the string is returned unchanged.
            var normalized = text.Replace("₺", string.Empty, StringComparison.Ordinal).Trim();
            if (decimal.TryParse(normalized, NumberStyles.Number, culture, out var parsed))
            {
                return NumberPrecision.Round(parsed);
            }
        }

        return value;
    }
}

public sealed class BooleanYesNoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only true, a boxed long 1 or a boxed int 1 give "Evet". Null, false, 0, 2, decimal 1 and
        // any other value give "Hayır".
        return value is true or 1L or 1 ? "Evet" : "Hayır";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Matching "Evet" ignores case. Any other string, including "Hayır", and any non-string
        // value give false.
        return value is string text && string.Equals(text, "Evet", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class BiologicalAgentStatusBrushConverter : IValueConverter
{
    /// <summary>
    /// A BiologicalAgentType value missing from this table fails the type arm's guard and falls
    /// through to NeutralBrush.
    /// </summary>
    private static readonly Dictionary<BiologicalAgentType, IBrush> TypeBrushes = new()
    {
        [BiologicalAgentType.Predator] = new SolidColorBrush(Color.Parse("#FF2E9C84")),
        [BiologicalAgentType.Parasitoid] = new SolidColorBrush(Color.Parse("#FF3C73B8")),
        [BiologicalAgentType.BiologicalAgent] = new SolidColorBrush(Color.Parse("#FF5B59B8")),
        [BiologicalAgentType.Biostimulant] = new SolidColorBrush(Color.Parse("#FFB27A35")),
        [BiologicalAgentType.Fertilizer] = new SolidColorBrush(Color.Parse("#FF7D5D8F")),
        [BiologicalAgentType.Other] = new SolidColorBrush(Color.Parse("#FF6B7280")),
    };

    private static readonly IBrush ActiveBrush = new SolidColorBrush(Color.Parse("#FF159184"));
    private static readonly IBrush LowStockBrush = new SolidColorBrush(Color.Parse("#FFD48A2E"));
    private static readonly IBrush CheckBrush = new SolidColorBrush(Color.Parse("#FFB266B5"));
    private static readonly IBrush PassiveBrush = new SolidColorBrush(Color.Parse("#FFB6B6B6"));
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#FFE7E9EF"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Type values are tried first, then each status value has its own arm. Null or anything
        // unmatched gets NeutralBrush.
        return value switch
        {
            BiologicalAgentType type when TypeBrushes.TryGetValue(type, out var typeBrush) => typeBrush,
            BiologicalAgentStatus.Active => ActiveBrush,
            BiologicalAgentStatus.LowStock => LowStockBrush,
            BiologicalAgentStatus.Check => CheckBrush,
            BiologicalAgentStatus.Passive => PassiveBrush,
            _ => NeutralBrush,
        };
    }

    /// <summary>
    /// Brushes are not mapped back: a string input is returned as is, and anything else becomes an
    /// empty string.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value as string ?? string.Empty;
    }
}
