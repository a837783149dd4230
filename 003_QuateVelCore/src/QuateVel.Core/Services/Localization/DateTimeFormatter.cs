/*
 * Turns dates into dd.MM.yyyy text and parses text back into dates, always with the tr-TR culture.
 */
using System.Globalization;
using QuateVel.Core.Defaults;

namespace QuateVel.Services.Localization;

public static class DateTimeFormatter
{
    private const string DisplayDateFormat = "dd.MM.yyyy";

    public static string ToDisplay(DateOnly date)
    {
        return date.ToString(DisplayDateFormat, CultureService.Culture);
    }

    public static string ToDisplay(DateTime dateTime)
    {
        return dateTime.ToString(DisplayDateFormat, CultureService.Culture);
    }

    /// <summary>
    /// Accepts any date form the tr-TR culture parses, not only dd.MM.yyyy, and drops any time
    /// part. On failure, date is default and the result is false.
    /// </summary>
    public static bool TryParseDisplayDate(string text, out DateOnly date)
    {
        if (DateTime.TryParse(text, CultureService.Culture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
            return true;
        }

        date = default;
        return false;
    }

    /// <summary>
    /// Unlike TryParseDisplayDate, throws a FormatException for text that tr-TR cannot read as a
    /// date.
    /// </summary>
    public static DateTime ParseDisplay(string text)
    {
        return DateTime.Parse(text, CultureService.Culture, DateTimeStyles.AllowWhiteSpaces);
    }
}
