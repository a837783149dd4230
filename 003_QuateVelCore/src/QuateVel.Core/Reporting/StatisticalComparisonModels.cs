/*
 * Immutable positional records with value equality that carry period comparison results,
 * per-metric totals and optional group or single-value summaries, plus dated raw values that may
 * lack a number.
 */
namespace QuateVel.Core.Reporting;

/// <summary>
/// The three summary parameters are nullable, so a result may carry none of them;
/// GrupOzetiDegerBazli defaults to false.
/// </summary>
public sealed record StatisticalComparisonResult(
    string? DonemEtiketi,
    string? OncekiDonemEtiketi,
    ComparisonMetric ToplamMiktar,
    ComparisonMetric ToplamIslemSayisi,
    ComparisonMetric OrtalamaDeger,
    ComparisonGroupSummary? EnCokIslemYapilanTedarikci,
    ComparisonValueSummary? EnBuyukIslem,
    ComparisonValueSummary? EnDusukIslem,
    bool GrupOzetiDegerBazli = false);

public sealed record ComparisonMetric(
    double Toplam,
    double OncekiToplam,
    double Fark,
    double YuzdeDegisim);

public sealed record ComparisonGroupSummary(
    string Etiket,
    int IslemSayisi,
    double ToplamDeger = 0);

public sealed record ComparisonValueSummary(
    string Etiket,
    double Deger);

/// <summary>
/// Deger is nullable, so a dated entry can exist without a value.
/// </summary>
public sealed record PeriodicValueRecord(
    DateTime Tarih,
    double? Deger,
    string? Grup = null,
    string? KayitEtiketi = null);
