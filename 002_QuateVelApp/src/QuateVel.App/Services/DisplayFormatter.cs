/*
 * Turns loosely typed values into display text using fixed Turkish culture rules, whatever the
 * machine's culture. The date and time methods go through ParseDateTime and the number methods
 * through ParseDecimal, so each accepts typed values or strings and returns an empty string for
 * null or anything it cannot read. Dates are converted to local time before formatting.
 */
using System.Globalization;
using QuateVel.Core.Defaults;

namespace QuateVel.App.Services;


public static class DisplayFormatter
{
    /// <summary>
    /// Cached once and shared by every method so output ignores the thread culture; this culture
    /// groups with a period and uses a comma for decimals.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    public static string DateTimeText(object? value)
    {
        // ToLocalTime leaves Local values alone but treats an Unspecified DateTime as UTC, so such
        // a value is shifted by the local offset.
        var dateTime = ParseDateTime(value);
        return dateTime.HasValue
            ? dateTime.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", TrCulture)
            : string.Empty;
    }

    public static string DateText(object? value)
    {
        var dateTime = ParseDateTime(value);
        return dateTime.HasValue
            ? dateTime.Value.ToLocalTime().ToString("dd.MM.yyyy", TrCulture)
            : string.Empty;
    }

    public static string TimeText(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is TimeOnly timeOnly)
        {
            return timeOnly.ToString("HH:mm", TrCulture);
        }

        if (value is string text)
        {
            if (TimeOnly.TryParse(text, TrCulture, DateTimeStyles.None, out var parsedTimeOnly))
            {
                return parsedTimeOnly.ToString("HH:mm", TrCulture);
            }
            // An unreadable string is returned trimmed instead of blanked.
            return text.Trim();
        }

        var dateTime = ParseDateTime(value);
        return dateTime.HasValue
            ? dateTime.Value.ToLocalTime().ToString("HH:mm", TrCulture)
            : string.Empty;
    }

    public static string NumberText(object? value, int decimals = NumberPrecision.DecimalDigits)
    {
        var number = ParseDecimal(value);
        if (number is null)
        {
            return string.Empty;
        }

        // Whole numbers drop the fraction, so 5m gives "5", while 1234.5m with 2 decimals gives
        // "1.234,50".
        if (decimals <= 0 || decimal.Truncate(number.Value) == number.Value)
        {
            return number.Value.ToString("N0", TrCulture);
        }

        return number.Value.ToString($"N{decimals}", TrCulture);
    }

    public static string CurrencyText(object? value, int decimals = NumberPrecision.DecimalDigits)
    {
        var number = ParseDecimal(value);
        // Unlike NumberText, the fraction is always shown, so 5 with 2 decimals gives "5,00".
        return number is null ? string.Empty : number.Value.ToString($"N{decimals}", TrCulture);
    }

    public static string BooleanYesNo(object? value)
    {
        // Strings accept "true"/"false" in any case or an integer, where any nonzero integer maps
        // to the first label; other types such as decimal or double give an empty string.
        return value switch
        {
            null => string.Empty,
            bool flag => flag ? "Evet" : "Hayır",
            int intValue => intValue == 0 ? "Hayır" : "Evet",
            long longValue => longValue == 0 ? "Hayır" : "Evet",
            string text when bool.TryParse(text, out var parsed) => parsed ? "Evet" : "Hayır",
            string text when long.TryParse(text, out var parsedInteger) => parsedInteger == 0 ? "Hayır" : "Evet",
            _ => string.Empty
        };
    }

    public static string InputNumber(double? value, int decimals = NumberPrecision.DecimalDigits)
    {
        if (value is null)
        {
            return string.Empty;
        }

        // The pattern has no group separator and drops trailing zeros, so 3.10 with 2 decimals
        // gives "3,1" and 1234.5 gives "1234,5", suited to an editable field.
        var format = decimals <= 0 ? "0" : "0." + new string('#', decimals);
        return value.Value.ToString(format, TrCulture);
    }

    public static string InputDate(object? value)
    {
        var dateTime = ParseDateTime(value);
        return dateTime.HasValue ? dateTime.Value.ToLocalTime().ToString("dd.MM.yyyy", TrCulture) : string.Empty;
    }

    public static DateTime? ParseDateTime(object? value)
    {
        switch (value)
        {
            case DateTime dateTime:
                return dateTime;
            case DateTimeOffset dateTimeOffset:
                return dateTimeOffset.LocalDateTime;
            // Turkish parsing runs first and marks its result local; only if it fails is invariant
            // text read as UTC and converted to local time.
            case string text when !string.IsNullOrWhiteSpace(text):
                if (DateTime.TryParse(text, TrCulture, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    return parsed;
                }
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
                {
                    return utc.ToLocalTime();
                }
                break;
        }

        return null;
    }

    private static decimal? ParseDecimal(object? value)
    {
        switch (value)
        {
            case decimal decimalValue:
                return decimalValue;
            case double doubleValue:
                return Convert.ToDecimal(doubleValue, CultureInfo.InvariantCulture);
            case float floatValue:
                return Convert.ToDecimal(floatValue, CultureInfo.InvariantCulture);
            case int intValue:
                return intValue;
            case long longValue:
                return longValue;
            case string text when !string.IsNullOrWhiteSpace(text):
                // Invariant rules without thousands grouping run first, so "12.5" is 12.5;
                // "1.234,50" fails there on the comma and Turkish rules read it as 1234.50. A
                // string like "1.234" is therefore 1.234, not 1234.
                if (decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
                if (decimal.TryParse(text, NumberStyles.Any, TrCulture, out parsed))
                {
                    return parsed;
                }
                break;
        }

        return null;
    }
}
