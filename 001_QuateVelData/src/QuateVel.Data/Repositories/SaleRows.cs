/*
 * Defines two immutable shapes for sale data. SaleRow holds a full record, and SalesSaveRequest
 * holds only the fields a caller supplies when saving one. The request has no Id, ToplamTutar,
 * KayitTarihi, GuncellemeTarihi, AktifMi or DepoHareketiId, so those values come from somewhere
 * other than the request.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// All properties are init-only, so they are fixed once object initialization ends. Non-nullable
/// strings default to empty, so an unset value reads as "" rather than null.
/// </summary>
public sealed class SaleRow
{
    public long Id { get; init; }
    public long PartiId { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public string PartiDurum { get; init; } = string.Empty;
    public long MusteriId { get; init; }
    public string MusteriAdi { get; init; } = string.Empty;
    public long DepoId { get; init; }
    public string DepoAdi { get; init; } = string.Empty;
    public string SatisNo { get; init; } = string.Empty;
    /// <summary>
    /// Dates are kept as plain strings, and this class enforces no format on them.
    /// </summary>
    public string Tarih { get; init; } = string.Empty;
    public string? SevkTarihi { get; init; }
    public double Miktar { get; init; }
    public string Birim { get; init; } = string.Empty;
    public double BirimFiyat { get; init; }
    /// <summary>
    /// ToplamTutar is stored as given and is not computed here from Miktar and BirimFiyat.
    /// </summary>
    public double ToplamTutar { get; init; }
    public string ParaBirimi { get; init; } = string.Empty;
    public string OdemeDurumu { get; init; } = string.Empty;
    public string SatisDurumu { get; init; } = string.Empty;
    public string? FaturaNo { get; init; }
    public string? IrsaliyeNo { get; init; }
    public string? SorumluKisi { get; init; }
    public string? Aciklama { get; init; }
    public string KayitTarihi { get; init; } = string.Empty;
    public string? GuncellemeTarihi { get; init; }
    /// <summary>
    /// AktifMi is a long rather than a bool, and nothing here limits its values.
    /// </summary>
    public long AktifMi { get; init; }
    public long? DepoHareketiId { get; init; }
}

public sealed class SalesSaveRequest
{
    public long PartiId { get; init; }
    public long MusteriId { get; init; }
    public long DepoId { get; init; }
    public string SatisNo { get; init; } = string.Empty;
    public string Tarih { get; init; } = string.Empty;
    public string? SevkTarihi { get; init; }
    public double Miktar { get; init; }
    public string Birim { get; init; } = string.Empty;
    public double BirimFiyat { get; init; }
    public string ParaBirimi { get; init; } = string.Empty;
    public string OdemeDurumu { get; init; } = string.Empty;
    public string SatisDurumu { get; init; } = string.Empty;
    public string? FaturaNo { get; init; }
    public string? IrsaliyeNo { get; init; }
    public string? SorumluKisi { get; init; }
    public string? Aciklama { get; init; }
}
