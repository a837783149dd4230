/*
 * Collapses runs of whitespace to single spaces, drops leading and trailing whitespace, and
 * upper-cases by Turkish rules, so "istanbul  ltd" becomes "İSTANBUL LTD"; null gives "".
 */
using System.Globalization;

namespace QuateVel.App.Services;

public static class TurkishTextNormalizer
{
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    public static string NormalizeCompanyName(string? value)
    {
        var words = (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words).ToUpper(TrCulture);
    }
}
