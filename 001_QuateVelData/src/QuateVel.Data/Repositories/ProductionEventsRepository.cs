/*
 * Reads and writes production events and their key/value detail rows in SQLite through Dapper.
 * Each write method that takes no connection opens its own connection and transaction, commits it,
 * and hands the work to an overload that takes a connection and transaction, so a caller can group
 * several writes into one commit. Reads return only rows with AktifMi = 1, joined to the batch and
 * area tables for PartiNo and the area name. Deletes are soft: the event row is flagged inactive
 * and its details are removed. BuildParameters builds the shared parameter object for insert and
 * update, with one timestamp per call.
 */
using System.Data;
using QuateVel.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// Shape of a row from GetAllAsync; Dapper maps columns by name, so property names must match the
/// selected columns and aliases such as AlanAd.
/// </summary>
public sealed class ProductionEventRow
{
    public long Id { get; init; }
    public long PartiId { get; init; }
    public string PartiNo { get; init; } = string.Empty;
    public string OlayTuru { get; init; } = string.Empty;
    /// <summary>
    /// Tarih and Saat are text, and GetAllAsync sorts them as text, so newest-first order holds
    /// only if the stored format sorts lexically.
    /// </summary>
    public string Tarih { get; init; } = string.Empty;
    public string? Saat { get; init; }
    public string? Aciklama { get; init; }
    public string? SorumluKisi { get; init; }
    public long? AlanId { get; init; }
    /// <summary>
    /// Filled by the LEFT JOIN; null when AlanId is null or points to no Alanlar row.
    /// </summary>
    public string? AlanAd { get; init; }
    public string Durum { get; init; } = string.Empty;
    public string Oncelik { get; init; } = string.Empty;
    public double? Miktar { get; init; }
    public string? Birim { get; init; }
    public double? Maliyet { get; init; }
    public string? ParaBirimi { get; init; }
    public string? KonumAciklamasi { get; init; }
    /// <summary>
    /// Set on insert from BuildParameters as a UTC round-trip ("O") string; UpdateAsync never
    /// changes it.
    /// </summary>
    public string KayitTarihi { get; init; } = string.Empty;
    public string? GuncellemeTarihi { get; init; }
    /// <summary>
    /// Held as long because SQLite returns integers as 64-bit; GetAllAsync only yields rows where
    /// it is 1.
    /// </summary>
    public long AktifMi { get; init; }

    /// <summary>
    /// Maps the stored type key to a display label, e.g. "EcPhOlcumu" gives "EC/pH Ölçümü"; any key
    /// not listed falls through to the raw OlayTuru value instead of failing.
    /// </summary>
    public string OlayTuruEtiketi => OlayTuru switch
    {
        "Sasirtma" => "Şaşırtma",
        "Gubreleme" => "Gübreleme",
        "Ilaclama" => "İlaçlama",
        "BiyolojikMucadele" => "Biyolojik Mücadele",
        "BiyoteknikMucadele" => "Biyoteknik Mücadele",
        "YapayAydinlatma" => "Yapay Aydınlatma",
        "ZararliTespiti" => "Zararlı Tespiti",
        "HastalikTespiti" => "Hastalık Tespiti",
        "KarantinaKaldirma" => "Karantina Kaldırma",
        "Izolasyon" => "İzolasyon",
        "IzolasyonKaldirma" => "İzolasyon Kaldırma",
        "Olcum" => "Ölçüm",
        "Gozlem" => "Gözlem",
        "KaliteKontrol" => "Kalite Kontrol",
        "Hasat" => "Hasat",
        "DepoyaGiris" => "Depoya Giriş",
        "DepodanCikis" => "Depodan Çıkış",
        "Satis" => "Satış",
        "TemizlikDezenfeksiyon" => "Temizlik / Dezenfeksiyon",
        "Bakim" => "Bakım",
        "UrunToplama" => "Ürün Toplama",
        "Paketleme" => "Paketleme",
        "Siniflandirma" => "Sınıflandırma",
        "Budama" => "Budama",
        "YaprakAlma" => "Yaprak Alma",
        "KoltukAlma" => "Koltuk Alma",
        "Capalama" => "Çapalama",
        "Baglama" => "Bağlama",
        "AskiyaAlma" => "Askıya Alma",
        "Havalandirma" => "Havalandırma",
        "Nemlendirme" => "Nemlendirme",
        "Solarizasyon" => "Solarizasyon",
        "ToprakIsleme" => "Toprak İşleme",
        "PulluklaSurum" => "Pullukla Sürüm",
        "EcPhOlcumu" => "EC/pH Ölçümü",
        "BesinCozeltisiHazirlama" => "Besin Çözeltisi Hazırlama",
        "DrenajOlcumu" => "Drenaj Ölçümü",
        "TankDolumu" => "Tank Dolumu",
        "TankTemizligi" => "Tank Temizliği",
        "SubstratDegisimi" => "Substrat Değişimi",
        "NumuneAlma" => "Numune Alma",
        "LaboratuvarAnalizi" => "Laboratuvar Analizi",
        "KaliteAnalizi" => "Kalite Analizi",
        "ToprakAnalizi" => "Toprak Analizi",
        "SuAnalizi" => "Su Analizi",
        "Asilama" => "Aşılama",
        "FideSasirtmaKontrolu" => "Fide Şaşırtma Kontrolü",
        "CimlenmeKontrolu" => "Çimlenme Kontrolü",
        _ => OlayTuru
    };
}

/// <summary>
/// One key/value entry attached to an event through OlayId; SiraNo sets display order in
/// GetDetailsAsync.
/// </summary>
public sealed class ProductionEventDetailRow
{
    public long Id { get; init; }
    public long OlayId { get; init; }
    public string Anahtar { get; init; } = string.Empty;
    public string? Deger { get; init; }
    public string? Birim { get; init; }
    public long? SiraNo { get; init; }
}

/// <summary>
/// Input item for ReplaceDetailsAsync; a null SiraNo is replaced there by the item's 1-based
/// position in the list.
/// </summary>
public sealed record ProductionEventDetailValue(
    string Anahtar,
    string? Deger,
    string? Birim = null,
    int? SiraNo = null);

public sealed class ProductionEventsRepository
{
    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; every call
    /// creates a new connection from DbPaths.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<ProductionEventRow>> GetAllAsync(
        long? partiId = null,
        string? olayTuru = null,
        string? oncelik = null,
        string? sorumlu = null)
    {
        using var con = Open();
        // The INNER JOIN drops events whose batch row is missing. A null Saat sorts as an empty
        // string, and Id breaks ties. The Sorumlu filter is a substring LIKE match, so % and _ in
        // the input act as wildcards.
        var rows = await con.QueryAsync<ProductionEventRow>(@"SELECT
    e.Id,
    e.PartiId,
    p.PartiNo,
    e.OlayTuru,
    e.Tarih,
    e.Saat,
    e.Aciklama,
    e.SorumluKisi,
    e.AlanId,
    a.Ad AS AlanAd,
    e.Durum,
    e.Oncelik,
    e.Miktar,
    e.Birim,
    e.Maliyet,
    e.ParaBirimi,
    e.KonumAciklamasi,
    e.KayitTarihi,
    e.GuncellemeTarihi,
    e.AktifMi
FROM UretimOlaylari e
INNER JOIN UretimPartileri p ON p.Id = e.PartiId
LEFT JOIN Alanlar a ON a.Id = e.AlanId
WHERE e.AktifMi = 1
  AND (@PartiId IS NULL OR e.PartiId = @PartiId)
  AND (@OlayTuru IS NULL OR e.OlayTuru = @OlayTuru)
  AND (@Oncelik IS NULL OR e.Oncelik = @Oncelik)
  AND (@Sorumlu IS NULL OR IFNULL(e.SorumluKisi, '') LIKE '%' || @Sorumlu || '%')
ORDER BY e.Tarih DESC, IFNULL(e.Saat, '') DESC, e.Id DESC;",
            new
            {
                PartiId = partiId,
                OlayTuru = NormalizeFilter(olayTuru),
                Oncelik = NormalizeFilter(oncelik),
                Sorumlu = string.IsNullOrWhiteSpace(sorumlu) ? null : sorumlu.Trim()
            });

        // Materializes the Dapper result before the connection is disposed at the end of the
        // method.
        return rows.ToList();
    }

    /// <summary>
    /// Counts active events with the same batch, type, date and time. IFNULL makes a null Saat
    /// equal an empty one. excludeId leaves out the record being edited, so it is not reported as
    /// its own duplicate.
    /// </summary>
    public async Task<bool> ExistsDuplicateAsync(long partiId, string olayTuru, string tarih, string? saat, long? excludeId = null)
    {
        using var con = Open();
        var count = await con.ExecuteScalarAsync<long>(@"SELECT COUNT(*)
FROM UretimOlaylari
WHERE AktifMi = 1
  AND PartiId = @PartiId
  AND OlayTuru = @OlayTuru
  AND Tarih = @Tarih
  AND IFNULL(Saat, '') = IFNULL(@Saat, '')
  AND (@ExcludeId IS NULL OR Id <> @ExcludeId);",
            new
            {
                PartiId = partiId,
                OlayTuru = olayTuru,
                Tarih = tarih,
                Saat = saat,
                ExcludeId = excludeId
            });

        return count > 0;
    }

    /// <summary>
    /// If the insert throws, the transaction is disposed without a commit, so nothing is kept.
    /// </summary>
    public async Task<long> InsertAsync(
        long partiId,
        string olayTuru,
        string tarih,
        string? saat,
        string? aciklama,
        string? sorumluKisi,
        long? alanId,
        string durum,
        string oncelik,
        double? miktar,
        string? birim,
        double? maliyet,
        string? paraBirimi,
        string? konumAciklamasi)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var id = await InsertAsync(con, tx, partiId, olayTuru, tarih, saat, aciklama, sorumluKisi, alanId, durum, oncelik, miktar, birim, maliyet, paraBirimi, konumAciklamasi);
        await tx.CommitAsync();
        return id;
    }

    /// <summary>
    /// Runs inside the caller's transaction, and the caller must commit. The INSERT and
    /// last_insert_rowid() run as one command, and ExecuteScalar returns the new Id from the
    /// SELECT. AktifMi is written as a literal 1, and the three timestamps get the same value.
    /// </summary>
    public async Task<long> InsertAsync(
        SqliteConnection con,
        SqliteTransaction tx,
        long partiId,
        string olayTuru,
        string tarih,
        string? saat,
        string? aciklama,
        string? sorumluKisi,
        long? alanId,
        string durum,
        string oncelik,
        double? miktar,
        string? birim,
        double? maliyet,
        string? paraBirimi,
        string? konumAciklamasi)
    {
        return await con.ExecuteScalarAsync<long>(@"INSERT INTO UretimOlaylari
(
    PartiId, OlayTuru, Tarih, Saat, Aciklama, SorumluKisi, AlanId, Durum, Oncelik,
    Miktar, Birim, Maliyet, ParaBirimi, KonumAciklamasi, KayitTarihi, GuncellemeTarihi, OlusturmaTarihi, AktifMi
)
VALUES
(
    @PartiId, @OlayTuru, @Tarih, @Saat, @Aciklama, @SorumluKisi, @AlanId, @Durum, @Oncelik,
    @Miktar, @Birim, @Maliyet, @ParaBirimi, @KonumAciklamasi, @KayitTarihi, @GuncellemeTarihi, @OlusturmaTarihi, 1
);
SELECT last_insert_rowid();",
            BuildParameters(null, partiId, olayTuru, tarih, saat, aciklama, sorumluKisi, alanId, durum, oncelik, miktar, birim, maliyet, paraBirimi, konumAciklamasi),
            tx);
    }

    /// <summary>
    /// Returns the number of rows changed: 0 when no row has that id.
    /// </summary>
    public async Task<int> UpdateAsync(
        long id,
        long partiId,
        string olayTuru,
        string tarih,
        string? saat,
        string? aciklama,
        string? sorumluKisi,
        long? alanId,
        string durum,
        string oncelik,
        double? miktar,
        string? birim,
        double? maliyet,
        string? paraBirimi,
        string? konumAciklamasi)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var affected = await UpdateAsync(con, tx, id, partiId, olayTuru, tarih, saat, aciklama, sorumluKisi, alanId, durum, oncelik, miktar, birim, maliyet, paraBirimi, konumAciklamasi);
        await tx.CommitAsync();
        return affected;
    }

    public async Task<int> UpdateAsync(
        SqliteConnection con,
        SqliteTransaction tx,
        long id,
        long partiId,
        string olayTuru,
        string tarih,
        string? saat,
        string? aciklama,
        string? sorumluKisi,
        long? alanId,
        string durum,
        string oncelik,
        double? miktar,
        string? birim,
        double? maliyet,
        string? paraBirimi,
        string? konumAciklamasi)
    {
        // The WHERE has no AktifMi check, so inactive rows can be updated too. COALESCE keeps an
        // existing OlusturmaTarihi and only fills it when null. KayitTarihi is not in the SET
        // list, so it stays unchanged.
        return await con.ExecuteAsync(@"UPDATE UretimOlaylari
SET PartiId = @PartiId,
    OlayTuru = @OlayTuru,
    Tarih = @Tarih,
    Saat = @Saat,
    Aciklama = @Aciklama,
    SorumluKisi = @SorumluKisi,
    AlanId = @AlanId,
    Durum = @Durum,
    Oncelik = @Oncelik,
    Miktar = @Miktar,
    Birim = @Birim,
    Maliyet = @Maliyet,
    ParaBirimi = @ParaBirimi,
    KonumAciklamasi = @KonumAciklamasi,
    OlusturmaTarihi = COALESCE(OlusturmaTarihi, @OlusturmaTarihi),
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;",
            BuildParameters(id, partiId, olayTuru, tarih, saat, aciklama, sorumluKisi, alanId, durum, oncelik, miktar, birim, maliyet, paraBirimi, konumAciklamasi),
            tx);
    }

    /// <summary>
    /// Wraps the soft delete in its own transaction, so the flag and the detail removal commit
    /// together or not at all.
    /// </summary>
    public async Task<int> SoftDeleteAsync(long id)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var affected = await SoftDeleteAsync(con, tx, id);
        await tx.CommitAsync();
        return affected;
    }

    public async Task<int> SoftDeleteAsync(SqliteConnection con, SqliteTransaction tx, long id)
    {
        // The event row is kept and only marked inactive, with GuncellemeTarihi stamped in UTC
        // round-trip format.
        var affected = await con.ExecuteAsync(@"UPDATE UretimOlaylari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
            new
            {
                Id = id,
                Now = DateTime.UtcNow.ToString("O")
            },
            tx);

        // Details are physically deleted in the same transaction. This runs even when the UPDATE
        // matched no row.
        await con.ExecuteAsync(@"DELETE FROM OlayDetaylari
WHERE OlayId = @Id;",
            new { Id = id },
            tx);

        // The result reflects only the event UPDATE, not how many detail rows were removed.
        return affected;
    }

    /// <summary>
    /// A null SiraNo sorts as 0, ahead of positive numbers, and equal values fall back to Id, which
    /// is insertion order.
    /// </summary>
    public async Task<IReadOnlyList<ProductionEventDetailRow>> GetDetailsAsync(long eventId)
    {
        using var con = Open();
        var rows = await con.QueryAsync<ProductionEventDetailRow>(@"SELECT Id, OlayId, Anahtar, Deger, Birim, SiraNo
FROM OlayDetaylari
WHERE OlayId = @OlayId
ORDER BY IFNULL(SiraNo, 0), Id;",
            new { OlayId = eventId });

        return rows.ToList();
    }

    public async Task ReplaceDetailsAsync(long eventId, IReadOnlyList<ProductionEventDetailValue> details)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        await ReplaceDetailsAsync(con, tx, eventId, details);
        await tx.CommitAsync();
    }

    public async Task ReplaceDetailsAsync(SqliteConnection con, SqliteTransaction tx, long eventId, IReadOnlyList<ProductionEventDetailValue> details)
    {
        // Replacement is delete-then-insert, so the new list fully overwrites the old one.
        await con.ExecuteAsync(@"DELETE FROM OlayDetaylari
WHERE OlayId = @OlayId;",
            new { OlayId = eventId },
            tx);

        // With an empty list, the event is simply left with no details.
        if (details.Count == 0)
        {
            return;
        }

        // Given a sequence, Dapper runs the INSERT once per element. For items with SiraNo null, 5
        // and null, the stored values are 1, 5 and 3. Values can repeat, and GetDetailsAsync then
        // orders the ties by Id.
        await con.ExecuteAsync(@"INSERT INTO OlayDetaylari (OlayId, Anahtar, Deger, Birim, SiraNo)
VALUES (@OlayId, @Anahtar, @Deger, @Birim, @SiraNo);",
            details.Select((detail, index) => new
            {
                OlayId = eventId,
                detail.Anahtar,
                detail.Deger,
                detail.Birim,
                SiraNo = detail.SiraNo ?? (index + 1)
            }),
            tx);
    }

    /// <summary>
    /// Shared by InsertAsync and UpdateAsync. Id is null for inserts, where the SQL does not
    /// reference it.
    /// </summary>
    private static object BuildParameters(
        long? id,
        long partiId,
        string olayTuru,
        string tarih,
        string? saat,
        string? aciklama,
        string? sorumluKisi,
        long? alanId,
        string durum,
        string oncelik,
        double? miktar,
        string? birim,
        double? maliyet,
        string? paraBirimi,
        string? konumAciklamasi)
    {
        // Computed once, so GuncellemeTarihi, OlusturmaTarihi and KayitTarihi get the identical
        // UTC string ending in Z.
        var now = DateTime.UtcNow.ToString("O");
        return new
        {
            Id = id,
            PartiId = partiId,
            OlayTuru = olayTuru,
            Tarih = tarih,
            Saat = string.IsNullOrWhiteSpace(saat) ? null : saat.Trim(),
            Aciklama = aciklama,
            SorumluKisi = sorumluKisi,
            AlanId = alanId,
            Durum = durum,
            Oncelik = oncelik,
            Miktar = miktar,
            Birim = birim,
            Maliyet = maliyet,
            ParaBirimi = paraBirimi,
            KonumAciklamasi = konumAciklamasi,
            GuncellemeTarihi = now,
            OlusturmaTarihi = now,
            KayitTarihi = now
        };
    }

    /// <summary>
    /// Turns blank input or the value "Tum" into null, which GetAllAsync reads as "no filter". For
    /// example, "Tum" returns every type.
    /// </summary>
    private static string? NormalizeFilter(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || value == "Tum" ? null : value;
    }
}
