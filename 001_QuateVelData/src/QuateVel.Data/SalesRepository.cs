/*
 * Stores and reads sales in a SQLite database through Dapper, keeping each sale tied to a
 * warehouse outbound movement row. Every public method opens its own connection through Open, and
 * each write runs inside one transaction so the sale row and its movement row change together.
 * InsertAsync and UpdateAsync first call UpsertMovementAsync, which creates, rewrites or
 * deactivates the movement depending on RequiresStockOutput, and then store the returned movement
 * id in the sale's DepoHareketiId column. Deletion is soft: rows get AktifMi = 0 and stay in the
 * tables.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class SalesRepository
{
    /// <summary>
    /// Returns an already opened connection that the caller owns and disposes with using, so every
    /// operation works on a fresh connection of its own.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<SaleRow>> GetAllAsync(long? partiId = null, long? depoId = null, long? musteriId = null)
    {
        using var con = Open();
        var rows = await con.QueryAsync<SaleRow>(
            @"SELECT
    s.Id,
    s.PartiId,
    p.PartiNo,
    p.Durum AS PartiDurum,
    s.MusteriId,
    m.FirmaAdi AS MusteriAdi,
    s.DepoId,
    d.Ad AS DepoAdi,
    s.SatisNo,
    s.Tarih,
    s.SevkTarihi,
    s.Miktar,
    s.Birim,
    s.BirimFiyat,
    s.ToplamTutar,
    s.ParaBirimi,
    s.OdemeDurumu,
    s.SatisDurumu,
    s.FaturaNo,
    s.IrsaliyeNo,
    s.SorumluKisi,
    s.Aciklama,
    s.KayitTarihi,
    s.GuncellemeTarihi,
    s.AktifMi,
    s.DepoHareketiId
FROM Satislar s
INNER JOIN UretimPartileri p ON p.Id = s.PartiId
INNER JOIN Musteriler m ON m.Id = s.MusteriId
INNER JOIN Depolar d ON d.Id = s.DepoId
WHERE s.AktifMi = 1
  AND (@PartiId IS NULL OR s.PartiId = @PartiId)
  AND (@DepoId IS NULL OR s.DepoId = @DepoId)
  AND (@MusteriId IS NULL OR s.MusteriId = @MusteriId)
ORDER BY s.Tarih DESC, s.Id DESC;",
            new { PartiId = partiId, DepoId = depoId, MusteriId = musteriId });

        return rows.ToList();
    }

    /// <summary>
    /// Takes the SatisNo of the highest-Id row starting with the year prefix, parses the text after
    /// its last hyphen and adds one, so a last number ending "-0041" yields one ending "-0042".
    /// Rows with AktifMi = 0 are matched too, so numbers of deleted sales are not reused.
    /// </summary>
    public async Task<string> GenerateNextSaleNoAsync(DateTime? date = null)
    {
        using var con = Open();
        var prefix = $"SAT-{(date ?? DateTime.Today).Year}-";
        var last = await con.ExecuteScalarAsync<string?>(
            @"SELECT SatisNo
FROM Satislar
WHERE SatisNo LIKE @Prefix || '%'
ORDER BY Id DESC
LIMIT 1;",
            new { Prefix = prefix });

        // With no matching row, or a suffix that does not parse as an int, numbering starts at 1
        // and is written as "0001"; the format pads to four digits but longer numbers are written
        // in full, such as 12345.
        var next = 1;
        if (!string.IsNullOrWhiteSpace(last))
        {
            var suffix = last.Split('-', StringSplitOptions.None).LastOrDefault();
            if (int.TryParse(suffix, out var parsed))
            {
                next = parsed + 1;
            }
        }

        return $"{prefix}{next:0000}";
    }

    /// <summary>
    /// Returns the new sale id. The movement is written first in the same transaction so its id can
    /// be stored in DepoHareketiId; if either statement throws, the transaction is disposed without
    /// Commit and neither row is kept.
    /// </summary>
    public async Task<long> InsertAsync(SalesSaveRequest request)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        // The UTC round-trip "O" string is written to both KayitTarihi and GuncellemeTarihi, so a
        // new row starts with equal timestamps.
        var now = DateTime.UtcNow.ToString("O");
        // ToplamTutar is computed here from quantity times unit price, for example 12.5 × 4 = 50,
        // and stored with the row.
        var total = request.Miktar * request.BirimFiyat;
        var movementId = await UpsertMovementAsync(con, tx, null, request, now);

        var id = await con.ExecuteScalarAsync<long>(
            @"INSERT INTO Satislar
(
    PartiId, MusteriId, DepoId, SatisNo, Tarih, SevkTarihi, Miktar, Birim,
    BirimFiyat, ToplamTutar, ParaBirimi, OdemeDurumu, SatisDurumu, FaturaNo,
    IrsaliyeNo, SorumluKisi, Aciklama, KayitTarihi, GuncellemeTarihi, AktifMi, DepoHareketiId
)
VALUES
(
    @PartiId, @MusteriId, @DepoId, @SatisNo, @Tarih, @SevkTarihi, @Miktar, @Birim,
    @BirimFiyat, @ToplamTutar, @ParaBirimi, @OdemeDurumu, @SatisDurumu, @FaturaNo,
    @IrsaliyeNo, @SorumluKisi, @Aciklama, @KayitTarihi, @GuncellemeTarihi, 1, @DepoHareketiId
);
SELECT last_insert_rowid();",
            new
            {
                request.PartiId,
                request.MusteriId,
                request.DepoId,
                request.SatisNo,
                request.Tarih,
                request.SevkTarihi,
                request.Miktar,
                request.Birim,
                request.BirimFiyat,
                ToplamTutar = total,
                request.ParaBirimi,
                request.OdemeDurumu,
                request.SatisDurumu,
                request.FaturaNo,
                request.IrsaliyeNo,
                request.SorumluKisi,
                request.Aciklama,
                KayitTarihi = now,
                GuncellemeTarihi = now,
                DepoHareketiId = movementId
            },
            tx);

        tx.Commit();
        return id;
    }

    /// <summary>
    /// Overwrites every editable column except KayitTarihi and returns the number of sale rows
    /// changed, which is 0 when no row has this id. currentMovementId is the movement already
    /// linked to the sale; passing it lets UpsertMovementAsync rewrite or deactivate that row
    /// instead of inserting a second one.
    /// </summary>
    public async Task<int> UpdateAsync(long id, long? currentMovementId, SalesSaveRequest request)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var now = DateTime.UtcNow.ToString("O");
        var total = request.Miktar * request.BirimFiyat;
        var movementId = await UpsertMovementAsync(con, tx, currentMovementId, request, now);

        var rows = await con.ExecuteAsync(
            @"UPDATE Satislar
SET PartiId = @PartiId,
    MusteriId = @MusteriId,
    DepoId = @DepoId,
    SatisNo = @SatisNo,
    Tarih = @Tarih,
    SevkTarihi = @SevkTarihi,
    Miktar = @Miktar,
    Birim = @Birim,
    BirimFiyat = @BirimFiyat,
    ToplamTutar = @ToplamTutar,
    ParaBirimi = @ParaBirimi,
    OdemeDurumu = @OdemeDurumu,
    SatisDurumu = @SatisDurumu,
    FaturaNo = @FaturaNo,
    IrsaliyeNo = @IrsaliyeNo,
    SorumluKisi = @SorumluKisi,
    Aciklama = @Aciklama,
    GuncellemeTarihi = @GuncellemeTarihi,
    DepoHareketiId = @DepoHareketiId
WHERE Id = @Id;",
            new
            {
                Id = id,
                request.PartiId,
                request.MusteriId,
                request.DepoId,
                request.SatisNo,
                request.Tarih,
                request.SevkTarihi,
                request.Miktar,
                request.Birim,
                request.BirimFiyat,
                ToplamTutar = total,
                request.ParaBirimi,
                request.OdemeDurumu,
                request.SatisDurumu,
                request.FaturaNo,
                request.IrsaliyeNo,
                request.SorumluKisi,
                request.Aciklama,
                GuncellemeTarihi = now,
                DepoHareketiId = movementId
            },
            tx);

        tx.Commit();
        return rows;
    }

    /// <summary>
    /// Flags the sale and, when an id is given, its linked movement as inactive within one
    /// transaction; the returned count covers only the sale update.
    /// </summary>
    public async Task<int> SoftDeleteAsync(long id, long? currentMovementId)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var now = DateTime.UtcNow.ToString("O");
        if (currentMovementId.HasValue)
        {
            await con.ExecuteAsync(
                @"UPDATE DepoHareketleri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
                new { Id = currentMovementId.Value, Now = now },
                tx);
        }

        var rows = await con.ExecuteAsync(
            @"UPDATE Satislar
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
            new { Id = id, Now = now },
            tx);

        tx.Commit();
        return rows;
    }

    /// <summary>
    /// Keeps the movement in step with the sale status. For a status that needs no stock output, an
    /// existing movement is deactivated and null is returned, which clears DepoHareketiId on
    /// update. Otherwise a new 'DepodanCikis' movement with the sale's warehouse as source is
    /// inserted, or the existing one is rewritten and set back to AktifMi = 1, so a sale moved back
    /// to a shipping status reuses the same movement id.
    /// </summary>
    private static async Task<long?> UpsertMovementAsync(SqliteConnection con, SqliteTransaction tx, long? currentMovementId, SalesSaveRequest request, string now)
    {
        if (!RequiresStockOutput(request.SatisDurumu))
        {
            if (currentMovementId.HasValue)
            {
                await con.ExecuteAsync(
                    @"UPDATE DepoHareketleri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
                    new { Id = currentMovementId.Value, Now = now },
                    tx);
            }

            return null;
        }

        // The movement date prefers the trimmed shipment date and falls back to the sale date when
        // that is blank; the document number prefers the dispatch note number over the invoice
        // number.
        var stockDate = string.IsNullOrWhiteSpace(request.SevkTarihi) ? request.Tarih : request.SevkTarihi.Trim();
        var documentNo = !string.IsNullOrWhiteSpace(request.IrsaliyeNo) ? request.IrsaliyeNo : request.FaturaNo;
        var description = "Satis nedeniyle cikis: " + request.SatisNo;
        if (!currentMovementId.HasValue)
        {
            return await con.ExecuteScalarAsync<long>(
                @"INSERT INTO DepoHareketleri
(
    PartiId, DepoId, HareketTuru, Tarih, Saat, Miktar, Birim, KaynakDepoId, HedefDepoId,
    SorumluKisi, BelgeNo, Aciklama, Durum, KayitTarihi, GuncellemeTarihi, AktifMi
)
VALUES
(
    @PartiId, @DepoId, 'DepodanCikis', @Tarih, NULL, @Miktar, @Birim, @KaynakDepoId, NULL,
    @SorumluKisi, @BelgeNo, @Aciklama, 'Kesin', @KayitTarihi, @GuncellemeTarihi, 1
);
SELECT last_insert_rowid();",
                new
                {
                    request.PartiId,
                    request.DepoId,
                    Tarih = stockDate,
                    request.Miktar,
                    request.Birim,
                    KaynakDepoId = request.DepoId,
                    request.SorumluKisi,
                    BelgeNo = documentNo,
                    Aciklama = description,
                    KayitTarihi = now,
                    GuncellemeTarihi = now
                },
                tx);
        }

        await con.ExecuteAsync(
            @"UPDATE DepoHareketleri
SET PartiId = @PartiId,
    DepoId = @DepoId,
    HareketTuru = 'DepodanCikis',
    Tarih = @Tarih,
    Saat = NULL,
    Miktar = @Miktar,
    Birim = @Birim,
    KaynakDepoId = @KaynakDepoId,
    HedefDepoId = NULL,
    SorumluKisi = @SorumluKisi,
    BelgeNo = @BelgeNo,
    Aciklama = @Aciklama,
    Durum = 'Kesin',
    GuncellemeTarihi = @GuncellemeTarihi,
    AktifMi = 1
WHERE Id = @Id;",
            new
            {
                Id = currentMovementId.Value,
                request.PartiId,
                request.DepoId,
                Tarih = stockDate,
                request.Miktar,
                request.Birim,
                KaynakDepoId = request.DepoId,
                request.SorumluKisi,
                BelgeNo = documentNo,
                Aciklama = description,
                GuncellemeTarihi = now
            },
            tx);

        return currentMovementId.Value;
    }

    /// <summary>
    /// Only the exact strings "Sevk Edildi" and "Tamamlandı" count; the comparison is ordinal and
    /// case-sensitive, so other spellings and null return false.
    /// </summary>
    public static bool RequiresStockOutput(string salesStatus)
    {
        return salesStatus == "Sevk Edildi" || salesStatus == "Tamamlandı";
    }
}
