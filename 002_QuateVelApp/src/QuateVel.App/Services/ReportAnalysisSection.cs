/*
 * Wraps the labels and a StatisticalComparisonResult for one report section and turns the
 * comparison's figures into display text with Turkish culture formatting. That means a dot as the
 * thousands separator and a comma for decimals. Totals, the average, and the group and item values
 * go through FormatValue, so the currency and unit suffix apply to them. The count and percentage
 * change do not.
 */
using QuateVel.Core.Reporting;
using System;
using System.Globalization;

namespace QuateVel.App.Services;

internal sealed record ReportAnalysisSection(
    string Title,
    string TotalLabel,
    string AverageLabel,
    string TopGroupLabel,
    string LargestItemLabel,
    StatisticalComparisonResult Comparison,
    ReportAnalysisValueKind ValueKind = ReportAnalysisValueKind.Number,
    string? UnitSuffix = null,
    string ChartTitle = "Dönem Karşılaştırması")
{
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    public string FormattedTotal => FormatValue(Comparison.ToplamMiktar.Toplam);
    public string FormattedPreviousTotal => FormatValue(Comparison.ToplamMiktar.OncekiToplam);
    public string FormattedAverage => FormatValue(Comparison.OrtalamaDeger.Toplam);
    public string FormattedCount => Comparison.ToplamIslemSayisi.Toplam.ToString("#,##0.##", TrCulture);
    /// <summary>
    /// A plus sign is added only for zero or above, since negative numbers already carry a minus.
    /// So 0 shows "+0% artış" and -12.5 shows "-12,5% azalış".
    /// </summary>
    public string FormattedChange => $"{(Comparison.ToplamMiktar.YuzdeDegisim >= 0 ? "+" : string.Empty)}{Comparison.ToplamMiktar.YuzdeDegisim.ToString("0.##", TrCulture)}% {(Comparison.ToplamMiktar.YuzdeDegisim >= 0 ? "artış" : "azalış")}";
    public string PreviousPeriodLabel => Comparison.OncekiDonemEtiketi;
    public string CurrentPeriodLabel => Comparison.DonemEtiketi;

    /// <summary>
    /// GrupOzetiDegerBazli decides whether the top group shows its formatted total value or its
    /// transaction count in parentheses.
    /// </summary>
    public string TopGroupText => Comparison.EnCokIslemYapilanTedarikci is null
        ? "Veri yok"
        : Comparison.GrupOzetiDegerBazli
            ? $"{Comparison.EnCokIslemYapilanTedarikci.Etiket} - {FormatValue(Comparison.EnCokIslemYapilanTedarikci.ToplamDeger)}"
            : $"{Comparison.EnCokIslemYapilanTedarikci.Etiket} ({Comparison.EnCokIslemYapilanTedarikci.IslemSayisi})";

    public string LargestItemText => Comparison.EnBuyukIslem is null
        ? "Veri yok"
        : $"{Comparison.EnBuyukIslem.Etiket} - {FormatValue(Comparison.EnBuyukIslem.Deger)}";

    /// <summary>
    /// The value keeps at most two decimals and drops trailing zeros. For a currency section, TL is
    /// added first and then the unit suffix, so 1234.5 with suffix "x" becomes "1.234,5 TL x".
    /// </summary>
    public string FormatValue(double value)
    {
        var formatted = value.ToString("#,##0.##", TrCulture);
        formatted = ValueKind == ReportAnalysisValueKind.Currency
            ? $"{formatted} TL"
            : formatted;

        return string.IsNullOrWhiteSpace(UnitSuffix)
            ? formatted
            : $"{formatted} {UnitSuffix}";
    }
}
