/*
 * Flat row types for depot movements and stock quantities; they hold data only, apart from one
 * computed display property. DepotStockSummaryRow and DepotMovementLookupRow carry a quantity for
 * each PartiId and DepoId pair, while BatchTotalStockRow carries one total for each PartiId.
 */
using QuateVel.Core;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class DepotMovementRow
{
    public long Id { get; init; }
    public long PartiId { get; init; }
    public long DepoId { get; init; }
    public long? StockItemId { get; init; }
    /// <summary>
    /// Unlike PartiNo and DepoAd, string properties without an initializer stay null when no value
    /// is supplied, so callers must handle null for them.
    /// </summary>
    public string StockItemName { get; init; }
    public long? StockLotId { get; init; }
    public string StockLotNo { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public string DepoAd { get; init; } = string.Empty;
    public string HareketTuru { get; init; } = string.Empty;
    /// <summary>
    /// Turns the stored movement code into a display label, so "FireCikis" gives "Fire Çıkış". An
    /// unrecognised code is returned as is, so "Transfer" stays "Transfer". Having no setter, this
    /// property is never filled from data.
    /// </summary>
    public string HareketTuruGorunen => HareketTuru switch
    {
        "DepoyaGiris" => "Depoya Giriş",
        "DepodanCikis" => "Depodan Çıkış",
        "DepolarArasiTransfer" => "Depolar Arası Transfer",
        "KarantinaDeposuGiris" => "Karantina Deposu Giriş",
        "KarantinaDeposuCikis" => "Karantina Deposu Çıkış",
        "SevkiyatHazirlama" => "Sevkiyat Hazırlama",
        "IadeGiris" => "İade Giriş",
        "FireCikis" => "Fire Çıkış",
        "ImhaCikis" => "İmha Çıkış",
        "Diger" => "Diğer",
        _ => HareketTuru
    };
    /// <summary>
    /// Dates and times are kept as strings, and this type does no parsing of them.
    /// </summary>
    public string Tarih { get; init; } = string.Empty;
    public string Saat { get; init; }
    public double Miktar { get; init; }
    public string Birim { get; init; } = string.Empty;
    public long? KaynakDepoId { get; init; }
    public string KaynakDepoAd { get; init; }
    public long? HedefDepoId { get; init; }
    public string HedefDepoAd { get; init; }
    public string SorumluKisi { get; init; }
    public string BelgeNo { get; init; }
    public string Aciklama { get; init; }
    public string KaynakModul { get; init; }
    public long? KaynakKayitId { get; init; }
    public string KaynakTip { get; init; }
    public string Durum { get; init; } = string.Empty;
    public string KayitTarihi { get; init; } = string.Empty;
    public string GuncellemeTarihi { get; init; }
    /// <summary>
    /// The three flags are long rather than bool, so callers compare them as numbers.
    /// </summary>
    public long AktifMi { get; init; }
    public long OtomatikOlustu { get; init; }
    public long IptalEdildi { get; init; }
}

public sealed class DepotStockSummaryRow
{
    public long PartiId { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public long DepoId { get; init; }
    public string DepoAd { get; init; } = string.Empty;
    public double StokMiktari { get; init; }
    public string Birim { get; init; } = string.Empty;
}

public sealed class BatchTotalStockRow
{
    public long PartiId { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public double ToplamStok { get; init; }
    public string Birim { get; init; } = string.Empty;
}

public sealed class DepotMovementLookupRow
{
    public long PartiId { get; init; }
    public long DepoId { get; init; }
    public double StokMiktari { get; init; }
    public string Birim { get; init; } = string.Empty;
}
