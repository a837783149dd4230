/*
 * Three mutable row types with settable properties that a query can fill by column name: a
 * biological agent product, a lot that also carries product and supplier fields, and a usage
 * record that refers to a batch, an area, a product and a lot by id.
 */
namespace QuateVel.Data;

/// <summary>
/// AktifMi is a long, so an integer 0 or 1 column maps onto it without any conversion to bool.
/// </summary>
public sealed class BiologicalAgentProductRow
{
    public long Id { get; set; }
    public string UrunAdi { get; set; } = string.Empty;
    public string? OrganizmaAdi { get; set; }
    public string TurKategorisi { get; set; } = string.Empty;
    public string? HedefZararli { get; set; }
    public string Form { get; set; } = string.Empty;
    public double? SaklamaSicakligiMin { get; set; }
    public double? SaklamaSicakligiMax { get; set; }
    public int? TavsiyeRafOmruGun { get; set; }
    public long? TedarikciId { get; set; }
    public string? TedarikciAd { get; set; }
    public string? Notlar { get; set; }
    public long AktifMi { get; set; }
    public string OlusturmaTarihi { get; set; } = string.Empty;
    public string? GuncellemeTarihi { get; set; }
}

/// <summary>
/// Lot columns sit next to copied product columns, so a single joined query can fill this type;
/// dates are kept as strings.
/// </summary>
public sealed class BiologicalAgentLotRow
{
    public long Id { get; set; }
    public long UrunId { get; set; }
    public string UrunAdi { get; set; } = string.Empty;
    public string? OrganizmaAdi { get; set; }
    public string TurKategorisi { get; set; } = string.Empty;
    public string? HedefZararli { get; set; }
    public string Form { get; set; } = string.Empty;
    public int? TavsiyeRafOmruGun { get; set; }
    public string PartiNo { get; set; } = string.Empty;
    public string GirisTarihi { get; set; } = string.Empty;
    public string SonKullanmaTarihi { get; set; } = string.Empty;
    public double Miktar { get; set; }
    public string Birim { get; set; } = string.Empty;
    public string? DepoKonumu { get; set; }
    public string? SaklamaDurumu { get; set; }
    public string? Notlar { get; set; }
    public long AktifMi { get; set; }
    public string? TedarikciAd { get; set; }
    public string OlusturmaTarihi { get; set; } = string.Empty;
    public string? GuncellemeTarihi { get; set; }
    /// <summary>
    /// Not nullable, so a query that does not select this column leaves it at 0.
    /// </summary>
    public int KalanGun { get; set; }
}

/// <summary>
/// UretimOlayiId and AlanId are nullable while the batch, product and lot ids are not, so each
/// usage names a batch and a lot but may lack an event or an area.
/// </summary>
public sealed class BiologicalAgentUsageRow
{
    public long Id { get; set; }
    public long? UretimOlayiId { get; set; }
    public long UretimPartisiId { get; set; }
    public string PartiNo { get; set; } = string.Empty;
    public long? AlanId { get; set; }
    public string? AlanAd { get; set; }
    public long BiyolojikAjanUrunId { get; set; }
    public string BiyolojikAjanUrunAdi { get; set; } = string.Empty;
    public long BiyolojikAjanPartiId { get; set; }
    public string LotNo { get; set; } = string.Empty;
    public string? HedefZararli { get; set; }
    public double KullanilanMiktar { get; set; }
    public string Birim { get; set; } = string.Empty;
    public string UygulamaTarihi { get; set; } = string.Empty;
    public string? KontrolPeriyodu { get; set; }
    public string? Aciklama { get; set; }
    public long AktifMi { get; set; }
}
