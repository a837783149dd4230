/*
 * Rounds to two decimals with midpoints away from zero: 2.345 gives 2.35 and −2.345 gives −2.35.
 */
namespace QuateVel.Core.Defaults;

public static class NumberPrecision
{
    public const int DecimalDigits = 2;

    public static decimal Round(decimal value)
    {
        return Math.Round(value, DecimalDigits, MidpointRounding.AwayFromZero);
    }
}
