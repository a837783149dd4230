/*
 * Holds the tr-TR culture and applies it as the current culture and as the default for threads, so
 * threads created later also format numbers and dates the Turkish way.
 */
using System.Globalization;

namespace QuateVel.Core.Defaults;

public static class CultureService
{
    internal static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("tr-TR");

    public static void ApplyGlobalCulture()
    {
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
    }
}
