/*
 * Plain data shapes for plant-health records: a positional sync request record, plus two init-only
 * row classes with a fuller and a shorter set of columns and one computed label.
 */
namespace QuateVel.Data;

/// <summary>
/// A positional record, so each parameter becomes an init-only property and two requests are equal
/// when every field matches; dates travel as plain strings.
/// </summary>
public sealed record PlantHealthSyncRequest(
    long ProductionEventId,
    long ProductionBatchId,
    long? AreaId,
    string ProductName,
    string PestOrDiseaseName,
    string UsedProductName,
    string ActiveIngredient,
    string ApplicationDate,
    string Dose,
    double? UsedAmount,
    string Unit,
    long AppliedByUserId,
    string ResponsibleEngineerName,
    int? QuarantineDays,
    string? SafeHarvestDate,
    string? Notes);

/// <summary>
/// Non-nullable string properties start as string.Empty rather than null, so the label below can
/// concatenate them without null checks.
/// </summary>
public sealed class PlantHealthApplicationRow
{
    public long Id { get; init; }
    public long? KaynakUretimOlayiId { get; init; }
    public long UretimPartisiId { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public string UrunAdi { get; init; } = string.Empty;
    public long? AlanId { get; init; }
    public string? AlanAd { get; init; }
    public string ZararliVeyaHastalikAdi { get; init; } = string.Empty;
    public string KullanilanUrunAdi { get; init; } = string.Empty;
    public string? EtkenMadde { get; init; }
    public string UygulamaTarihi { get; init; } = string.Empty;
    public string? Doz { get; init; }
    public double? KullanilanMiktar { get; init; }
    public string? Birim { get; init; }
    public long UygulamayiYapanKullaniciId { get; init; }
    public string? UygulamayiYapanKullaniciAdi { get; init; }
    public string? SorumluMuhendisAdi { get; init; }
    public int? KarantinaSuresiGun { get; init; }
    public string? GuvenliHasatTarihi { get; init; }
    public string? Notlar { get; init; }
    public string OlusturmaTarihi { get; init; } = string.Empty;
    public string? GuncellemeTarihi { get; init; }
    public long AktifMi { get; init; }

    /// <summary>
    /// AlanAd is appended as a third segment only when it has non-whitespace text; for example,
    /// "P-7", "Tomato" and an AlanAd of "  " give "P-7 | Tomato".
    /// </summary>
    public string PartiEtiketi =>
        string.IsNullOrWhiteSpace(AlanAd)
            ? $"{PartiNo} | {UrunAdi}"
            : $"{PartiNo} | {UrunAdi} | {AlanAd}";
}

    /// <summary>
    /// A narrower row with no PartiNo, AlanAd or label, keeping only identifiers, names, dates and
    /// notes.
    /// </summary>
    public sealed class PlantHealthObservationRow
{
    public long Id { get; init; }
    public long UretimPartisiId { get; init; }
    public string UrunAdi { get; init; } = string.Empty;
    public long? AlanId { get; init; }
    public string ZararliVeyaHastalikAdi { get; init; } = string.Empty;
    public string UygulamaTarihi { get; init; } = string.Empty;
    public string? Notlar { get; init; }
    public string OlusturmaTarihi { get; init; } = string.Empty;
}
