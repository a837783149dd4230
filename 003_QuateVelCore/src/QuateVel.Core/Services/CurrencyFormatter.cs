/*
 * Formats an amount with two decimals in tr-TR style and adds ₺ for TRY in any letter case,
 * otherwise the code itself: 1234.5 with "try" gives "1.234,50 ₺".
 */
using QuateVel.Core.Defaults;

namespace QuateVel.Services;

public static class CurrencyFormatter
{
    public const string DefaultCurrencyCode = "TRY";

    public static string Format(decimal amount, string currencyCode)
    {
        var symbol = string.Equals(currencyCode, DefaultCurrencyCode, StringComparison.OrdinalIgnoreCase) ? "₺" : currencyCode;
        return amount.ToString($"N{NumberPrecision.DecimalDigits}", CultureService.Culture) + " " + symbol;
    }
}
