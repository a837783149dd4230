/*
 * Reads and writes warehouse movement rows in the DepoHareketleri SQLite table through Dapper, and
 * derives stock balances from them by summing signed deltas: entry types add Miktar, exit types
 * subtract it, and a transfer subtracts from its source and adds to its target. A movement is tied
 * either to a production batch (PartiId) or to a stock item plus lot, and ValidateMovementIdentity
 * enforces that before every insert and update. Methods without a connection parameter open and
 * dispose their own connection. The overloads that take a connection and optional transaction let
 * a caller run a stock check and the following write in one transaction. Rows are never physically
 * removed: soft delete and cancel clear AktifMi, and every read filters on AktifMi = 1.
 */
using QuateVel.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class DepotMovementsRepository
{
    /// <summary>
    /// Returns a connection that is already open, built from DbPaths; the caller owns it and
    /// disposes it with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>
    /// Lists active movements, newest first, with batch, depot, item and lot names joined in. A
    /// null filter disables that condition. The depot filter matches a movement whose main, source
    /// or target depot equals the id, so a transfer appears under both of its depots. Cancelled
    /// rows drop out as well, because CancelMovementAsync also clears AktifMi.
    /// </summary>
    public async Task<IReadOnlyList<DepotMovementRow>> GetAllAsync(long? partiId = null, long? depoId = null)
    {
        using var con = Open();

        // Depolar is inner-joined on DepoId, so a movement whose depot row is missing is not
        // returned, while PartiNo comes back as an empty string rather than null for stock-lot
        // movements. Within one Tarih, rows without Saat sort after rows with a time, because
        // IFNULL turns null into the empty string, which is lowest in descending order.
        const string sql = @"SELECT
    h.Id,
    h.PartiId,
    COALESCE(p.PartiNo, '') AS PartiNo,
    h.DepoId,
    d.Ad AS DepoAd,
    h.StockItemId,
    si.Name AS StockItemName,
    h.StockLotId,
    sl.LotNo AS StockLotNo,
    h.HareketTuru,
    h.Tarih,
    h.Saat,
    h.Miktar,
    h.Birim,
    h.KaynakDepoId,
    kd.Ad AS KaynakDepoAd,
    h.HedefDepoId,
    hd.Ad AS HedefDepoAd,
    h.SorumluKisi,
    h.BelgeNo,
    h.Aciklama,
    h.KaynakModul,
    h.KaynakKayitId,
    h.KaynakTip,
    h.Durum,
    h.KayitTarihi,
    h.GuncellemeTarihi,
    h.AktifMi,
    h.OtomatikOlustu,
    h.IptalEdildi
FROM DepoHareketleri h
LEFT JOIN UretimPartileri p ON p.Id = h.PartiId
INNER JOIN Depolar d ON d.Id = h.DepoId
LEFT JOIN StockItems si ON si.Id = h.StockItemId
LEFT JOIN StockLots sl ON sl.Id = h.StockLotId
LEFT JOIN Depolar kd ON kd.Id = h.KaynakDepoId
LEFT JOIN Depolar hd ON hd.Id = h.HedefDepoId
WHERE h.AktifMi = 1
  AND (@PartiId IS NULL OR h.PartiId = @PartiId)
  AND (@DepoId IS NULL OR h.DepoId = @DepoId OR h.KaynakDepoId = @DepoId OR h.HedefDepoId = @DepoId)
ORDER BY h.Tarih DESC, IFNULL(h.Saat, '') DESC, h.Id DESC;";

        var rows = await con.QueryAsync<DepotMovementRow>(sql, new { PartiId = partiId, DepoId = depoId });
        return rows.ToList();
    }

    /// <summary>
    /// Opens its own connection and runs the lookup outside any transaction.
    /// </summary>
    public async Task<DepotMovementRow?> GetMovementBySourceAsync(string kaynakModul, long kaynakKayitId, string? kaynakTip = null)
    {
        using var con = Open();
        return await GetMovementBySourceAsync(con, null, kaynakModul, kaynakKayitId, kaynakTip);
    }

    /// <summary>
    /// Finds the newest active, non-cancelled movement created for one record of a source module; a
    /// null kaynakTip matches any type. ORDER BY Id DESC with LIMIT 1 keeps QuerySingleOrDefault
    /// from throwing when several movements share a source, and a miss returns null.
    /// BuildParameters stores the source strings trimmed, so the caller must pass the trimmed form
    /// for the equality to match.
    /// </summary>
    public async Task<DepotMovementRow?> GetMovementBySourceAsync(SqliteConnection con, SqliteTransaction? tx, string kaynakModul, long kaynakKayitId, string? kaynakTip = null)
    {
        const string sql = @"SELECT
    h.Id,
    h.PartiId,
    COALESCE(p.PartiNo, '') AS PartiNo,
    h.DepoId,
    d.Ad AS DepoAd,
    h.StockItemId,
    si.Name AS StockItemName,
    h.StockLotId,
    sl.LotNo AS StockLotNo,
    h.HareketTuru,
    h.Tarih,
    h.Saat,
    h.Miktar,
    h.Birim,
    h.KaynakDepoId,
    kd.Ad AS KaynakDepoAd,
    h.HedefDepoId,
    hd.Ad AS HedefDepoAd,
    h.SorumluKisi,
    h.BelgeNo,
    h.Aciklama,
    h.KaynakModul,
    h.KaynakKayitId,
    h.KaynakTip,
    h.Durum,
    h.KayitTarihi,
    h.GuncellemeTarihi,
    h.AktifMi,
    h.OtomatikOlustu,
    h.IptalEdildi
FROM DepoHareketleri h
LEFT JOIN UretimPartileri p ON p.Id = h.PartiId
INNER JOIN Depolar d ON d.Id = h.DepoId
LEFT JOIN StockItems si ON si.Id = h.StockItemId
LEFT JOIN StockLots sl ON sl.Id = h.StockLotId
LEFT JOIN Depolar kd ON kd.Id = h.KaynakDepoId
LEFT JOIN Depolar hd ON hd.Id = h.HedefDepoId
WHERE h.AktifMi = 1
  AND h.IptalEdildi = 0
  AND h.KaynakModul = @KaynakModul
  AND h.KaynakKayitId = @KaynakKayitId
  AND (@KaynakTip IS NULL OR h.KaynakTip = @KaynakTip)
ORDER BY h.Id DESC
LIMIT 1;";

        return await con.QuerySingleOrDefaultAsync<DepotMovementRow>(sql, new
        {
            KaynakModul = kaynakModul,
            KaynakKayitId = kaynakKayitId,
            KaynakTip = kaynakTip
        }, tx);
    }

    /// <summary>
    /// Available quantity of one stock lot: the lot's CurrentQuantity plus the signed sum of its
    /// active, non-cancelled movements, optionally leaving out one movement by id.
    /// Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to carry
    /// that transaction, so tx must be passed whenever the caller has one open.
    /// </summary>
    public async Task<double> GetAvailableStockLotQuantityAsync(SqliteConnection con, SqliteTransaction? tx, long stockLotId, long? excludeMovementId = null)
    {
        // A transfer row on the lot falls into both the exit branch and the last branch, so it
        // nets to zero for the lot total: a 10-unit transfer gives -10 + 10. The LEFT JOIN on 1 =
        // 1 keeps one row for a lot with no movements; there SUM is null and COALESCE turns it
        // into 0. Example: CurrentQuantity 50, a 20-unit DepoyaGiris and a 10-unit FireCikis give
        // 50 + 20 - 10 = 60.
        const string sql = @"WITH Hareketler AS (
    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru IN ('DepoyaGiris', 'KarantinaDeposuGiris', 'IadeGiris')

    UNION ALL

    SELECT -Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru IN ('DepodanCikis', 'DepolarArasiTransfer', 'KarantinaDeposuCikis', 'SevkiyatHazirlama', 'FireCikis', 'ImhaCikis')

    UNION ALL

    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru = 'DepolarArasiTransfer'
)
SELECT COALESCE(l.CurrentQuantity, 0) + COALESCE(SUM(h.Delta), 0)
FROM StockLots l
LEFT JOIN Hareketler h ON 1 = 1
WHERE l.Id = @StockLotId
GROUP BY l.Id, l.CurrentQuantity;";

        // With no StockLots row for the id, the query returns no row, and the resulting null
        // scalar becomes 0.
        return await con.ExecuteScalarAsync<double?>(sql, new
        {
            StockLotId = stockLotId,
            ExcludeMovementId = excludeMovementId
        }, tx) ?? 0;
    }

    /// <summary>
    /// Throws InvalidOperationException for a non-positive request before any query runs, and again
    /// when the lot holds less than requested; an equal amount passes. With the 60 available from
    /// the example above, a request of 60 passes and 60.5 throws. excludeMovementId is passed
    /// through, so the named movement's amount, for example that of the movement being edited, is
    /// left out of the balance.
    /// </summary>
    public async Task ValidateAvailableStockAsync(SqliteConnection con, SqliteTransaction? tx, long stockLotId, double requestedAmount, long? excludeMovementId = null)
    {
        if (requestedAmount <= 0)
            throw new InvalidOperationException("Talep edilen stok miktarı sıfırdan büyük olmalıdır.");

        var available = await GetAvailableStockLotQuantityAsync(con, tx, stockLotId, excludeMovementId);
        if (available < requestedAmount)
            throw new InvalidOperationException("Seçilen stok lotunda yeterli miktar bulunmuyor.");
    }

    /// <summary>
    /// Balances per batch, depot and unit. Entries are credited to DepoId, exits are debited from
    /// KaynakDepoId, and transfers are credited to HedefDepoId, so a 30-unit transfer from depot 1
    /// to depot 2 gives -30 and +30. Exit rows with a null KaynakDepoId affect no depot here. The
    /// inner join to UretimPartileri drops movements without a PartiId, so stock-lot movements
    /// never appear. HAVING drops zero balances but keeps negative ones, and Birim in GROUP BY
    /// keeps different units apart.
    /// </summary>
    public async Task<IReadOnlyList<DepotStockSummaryRow>> GetStockSummaryAsync(long? partiId = null, long? depoId = null)
    {
        using var con = Open();

        const string sql = @"WITH Hareketler AS (
    SELECT PartiId, DepoId, Birim, Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1 AND HareketTuru IN ('DepoyaGiris', 'KarantinaDeposuGiris', 'IadeGiris')

    UNION ALL

    SELECT PartiId, KaynakDepoId AS DepoId, Birim, -Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1 AND KaynakDepoId IS NOT NULL
      AND HareketTuru IN ('DepodanCikis', 'DepolarArasiTransfer', 'KarantinaDeposuCikis', 'SevkiyatHazirlama', 'FireCikis', 'ImhaCikis')

    UNION ALL

    SELECT PartiId, HedefDepoId AS DepoId, Birim, Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1 AND HedefDepoId IS NOT NULL
      AND HareketTuru = 'DepolarArasiTransfer'
)
SELECT
    h.PartiId,
    p.PartiNo,
    h.DepoId,
    d.Ad AS DepoAd,
    h.Birim,
    SUM(h.Delta) AS StokMiktari
FROM Hareketler h
INNER JOIN UretimPartileri p ON p.Id = h.PartiId
INNER JOIN Depolar d ON d.Id = h.DepoId
WHERE (@PartiId IS NULL OR h.PartiId = @PartiId)
  AND (@DepoId IS NULL OR h.DepoId = @DepoId)
GROUP BY h.PartiId, p.PartiNo, h.DepoId, d.Ad, h.Birim
HAVING SUM(h.Delta) <> 0
ORDER BY p.PartiNo, d.Ad;";

        var rows = await con.QueryAsync<DepotStockSummaryRow>(sql, new { PartiId = partiId, DepoId = depoId });
        return rows.ToList();
    }

    /// <summary>
    /// Totals per batch and unit across all depots. A transfer is counted once as -Miktar and once
    /// as +Miktar, so it nets to zero, and exits are subtracted whether or not KaynakDepoId is set.
    /// Only AktifMi is filtered, which still excludes cancelled rows because cancelling clears
    /// AktifMi.
    /// </summary>
    public async Task<IReadOnlyList<BatchTotalStockRow>> GetBatchTotalStockAsync(long? partiId = null)
    {
        using var con = Open();

        const string sql = @"WITH Hareketler AS (
    SELECT PartiId, Birim, Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1 AND HareketTuru IN ('DepoyaGiris', 'KarantinaDeposuGiris', 'IadeGiris')

    UNION ALL

    SELECT PartiId, Birim, -Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND HareketTuru IN ('DepodanCikis', 'DepolarArasiTransfer', 'KarantinaDeposuCikis', 'SevkiyatHazirlama', 'FireCikis', 'ImhaCikis')

    UNION ALL

    SELECT PartiId, Birim, Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND HareketTuru = 'DepolarArasiTransfer'
)
SELECT
    h.PartiId,
    p.PartiNo,
    h.Birim,
    SUM(h.Delta) AS ToplamStok
FROM Hareketler h
INNER JOIN UretimPartileri p ON p.Id = h.PartiId
WHERE (@PartiId IS NULL OR h.PartiId = @PartiId)
GROUP BY h.PartiId, p.PartiNo, h.Birim
HAVING SUM(h.Delta) <> 0
ORDER BY p.PartiNo, h.Birim;";

        var rows = await con.QueryAsync<BatchTotalStockRow>(sql, new { PartiId = partiId });
        return rows.ToList();
    }

    /// <summary>
    /// Balance of one batch in one depot for one unit. It uses the same depot attribution as
    /// GetStockSummaryAsync: entries by DepoId, exits by KaynakDepoId, incoming transfers by
    /// HedefDepoId. Example: a 100-unit DepoyaGiris with DepoId 1 and a 30-unit transfer from 1 to
    /// 2 give 70 for depot 1 and 30 for depot 2. Birim must match exactly, and when no rows match,
    /// COALESCE returns 0.
    /// </summary>
    public async Task<double> GetAvailableStockAsync(long partiId, long depoId, string birim)
    {
        using var con = Open();

        const string sql = @"WITH Hareketler AS (
    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND PartiId = @PartiId
      AND DepoId = @DepoId
      AND Birim = @Birim
      AND HareketTuru IN ('DepoyaGiris', 'KarantinaDeposuGiris', 'IadeGiris')

    UNION ALL

    SELECT -Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND PartiId = @PartiId
      AND KaynakDepoId = @DepoId
      AND Birim = @Birim
      AND HareketTuru IN ('DepodanCikis', 'DepolarArasiTransfer', 'KarantinaDeposuCikis', 'SevkiyatHazirlama', 'FireCikis', 'ImhaCikis')

    UNION ALL

    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND PartiId = @PartiId
      AND HedefDepoId = @DepoId
      AND Birim = @Birim
      AND HareketTuru = 'DepolarArasiTransfer'
)
SELECT COALESCE(SUM(Delta), 0) FROM Hareketler;";

        return await con.ExecuteScalarAsync<double?>(sql, new
        {
            PartiId = partiId,
            DepoId = depoId,
            Birim = birim
        }) ?? 0;
    }

    /// <summary>
    /// Runs the same computation as the connection overload, but on its own connection with no
    /// transaction. The SQL text is duplicated from that overload, so any change to the delta rules
    /// has to be made in both.
    /// </summary>
    public async Task<double> GetAvailableStockLotQuantityAsync(long stockLotId, long? excludeMovementId = null)
    {
        using var con = Open();

        const string sql = @"WITH Hareketler AS (
    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru IN ('DepoyaGiris', 'KarantinaDeposuGiris', 'IadeGiris')

    UNION ALL

    SELECT -Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru IN ('DepodanCikis', 'DepolarArasiTransfer', 'KarantinaDeposuCikis', 'SevkiyatHazirlama', 'FireCikis', 'ImhaCikis')

    UNION ALL

    SELECT Miktar AS Delta
    FROM DepoHareketleri
    WHERE AktifMi = 1
      AND IptalEdildi = 0
      AND StockLotId = @StockLotId
      AND (@ExcludeMovementId IS NULL OR Id <> @ExcludeMovementId)
      AND HareketTuru = 'DepolarArasiTransfer'
)
SELECT COALESCE(l.CurrentQuantity, 0) + COALESCE(SUM(h.Delta), 0)
FROM StockLots l
LEFT JOIN Hareketler h ON 1 = 1
WHERE l.Id = @StockLotId
GROUP BY l.Id, l.CurrentQuantity;";

        return await con.ExecuteScalarAsync<double?>(sql, new
        {
            StockLotId = stockLotId,
            ExcludeMovementId = excludeMovementId
        }) ?? 0;
    }

    /// <summary>
    /// Applies the same checks through its own connection. The read and any later insert are then
    /// separate, so use the connection overload when the check and the write must share one
    /// transaction.
    /// </summary>
    public async Task ValidateAvailableStockAsync(long stockLotId, double requestedAmount, long? excludeMovementId = null)
    {
        if (requestedAmount <= 0)
            throw new InvalidOperationException("Talep edilen stok miktarı sıfırdan büyük olmalıdır.");

        var available = await GetAvailableStockLotQuantityAsync(stockLotId, excludeMovementId);
        if (available < requestedAmount)
            throw new InvalidOperationException("Seçilen stok lotunda yeterli miktar bulunmuyor.");
    }

    /// <summary>
    /// Records a batch movement: the stock item, lot and source fields are null and both flags are
    /// false, so ValidateMovementIdentity requires partiId &gt; 0. Returns the new row id from
    /// last_insert_rowid.
    /// </summary>
    public async Task<long> InsertAsync(
        long partiId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        return await InsertInternalAsync(
            partiId,
            null,
            null,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            null,
            null,
            null,
            false,
            false,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum);
    }

    /// <summary>
    /// Records a stock-lot movement on its own connection with PartiId null, so stockItemId and
    /// stockLotId must both be positive. It performs no stock check itself; for exits, call
    /// ValidateAvailableStockAsync first.
    /// </summary>
    public async Task<long> InsertStockLotMovementAsync(
        long stockItemId,
        long stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        return await InsertInternalAsync(
            null,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            false,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum);
    }

    /// <summary>
    /// Inserts a stock-lot movement on the caller's connection and transaction. The INSERT and
    /// last_insert_rowid run in one command on that connection, so the returned id is the row just
    /// inserted.
    /// </summary>
    public async Task<long> InsertStockLotMovementAsync(
        SqliteConnection con,
        SqliteTransaction? tx,
        long stockItemId,
        long stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        // Validation runs before any SQL, so an invalid identity throws without touching the
        // database.
        ValidateMovementIdentity(null, stockItemId, stockLotId);

        const string sql = @"INSERT INTO DepoHareketleri
(
    PartiId, DepoId, HareketTuru, Tarih, Saat, Miktar, Birim, KaynakDepoId, HedefDepoId,
    StockItemId, StockLotId, KaynakModul, KaynakKayitId, KaynakTip, OtomatikOlustu, IptalEdildi,
    SorumluKisi, BelgeNo, Aciklama, Durum, KayitTarihi, GuncellemeTarihi, AktifMi
)
VALUES
(
    @PartiId, @DepoId, @HareketTuru, @Tarih, @Saat, @Miktar, @Birim, @KaynakDepoId, @HedefDepoId,
    @StockItemId, @StockLotId, @KaynakModul, @KaynakKayitId, @KaynakTip, @OtomatikOlustu, @IptalEdildi,
    @SorumluKisi, @BelgeNo, @Aciklama, @Durum, @KayitTarihi, @GuncellemeTarihi, 1
);
SELECT last_insert_rowid();";

        return await con.ExecuteScalarAsync<long>(sql, BuildParameters(
            null,
            null,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            false,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum), tx);
    }

    /// <summary>
    /// Overwrites every listed column of movement id as a batch movement. Stock item, lot and
    /// source fields become null and IptalEdildi is reset to 0. Returns the affected row count,
    /// which is 0 when no row has that Id.
    /// </summary>
    public async Task<int> UpdateAsync(
        long id,
        long partiId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        return await UpdateInternalAsync(
            id,
            partiId,
            null,
            null,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            null,
            null,
            null,
            false,
            false,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum);
    }

    /// <summary>
    /// Overwrites a movement as a stock-lot movement with PartiId set to null. iptalEdildi is
    /// written as given, but AktifMi is left unchanged, so setting it true here does not hide the
    /// row from queries that check only AktifMi.
    /// </summary>
    public async Task<int> UpdateStockLotMovementAsync(
        long id,
        long stockItemId,
        long stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        bool iptalEdildi,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        return await UpdateInternalAsync(
            id,
            null,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            iptalEdildi,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum);
    }

    /// <summary>
    /// KayitTarihi is in the parameter object but not in the SET list, so the creation time stays
    /// as it was while GuncellemeTarihi gets the current UTC time.
    /// </summary>
    public async Task<int> UpdateStockLotMovementAsync(
        SqliteConnection con,
        SqliteTransaction? tx,
        long id,
        long stockItemId,
        long stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        bool iptalEdildi,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        ValidateMovementIdentity(null, stockItemId, stockLotId);

        const string sql = @"UPDATE DepoHareketleri
SET PartiId = @PartiId,
    DepoId = @DepoId,
    HareketTuru = @HareketTuru,
    Tarih = @Tarih,
    Saat = @Saat,
    Miktar = @Miktar,
    Birim = @Birim,
    KaynakDepoId = @KaynakDepoId,
    HedefDepoId = @HedefDepoId,
    StockItemId = @StockItemId,
    StockLotId = @StockLotId,
    KaynakModul = @KaynakModul,
    KaynakKayitId = @KaynakKayitId,
    KaynakTip = @KaynakTip,
    OtomatikOlustu = @OtomatikOlustu,
    IptalEdildi = @IptalEdildi,
    SorumluKisi = @SorumluKisi,
    BelgeNo = @BelgeNo,
    Aciklama = @Aciklama,
    Durum = @Durum,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, BuildParameters(
            id,
            null,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            iptalEdildi,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum), tx);
    }

    /// <summary>
    /// Hides the movement by clearing AktifMi and leaves IptalEdildi unchanged; every read filters
    /// on AktifMi, so the row drops out of listings and balances. The timestamp is UTC in the
    /// round-trip "O" format, as in BuildParameters.
    /// </summary>
    public async Task<int> SoftDeleteAsync(long id)
    {
        using var con = Open();

        const string sql = @"UPDATE DepoHareketleri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new { Id = id, Now = DateTime.UtcNow.ToString("O") });
    }

    /// <summary>
    /// Does the same soft delete on the caller's connection and transaction.
    /// </summary>
    public async Task<int> SoftDeleteAsync(SqliteConnection con, SqliteTransaction? tx, long id)
    {
        const string sql = @"UPDATE DepoHareketleri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new { Id = id, Now = DateTime.UtcNow.ToString("O") }, tx);
    }

    /// <summary>
    /// Marks the movement both cancelled and inactive in one statement. GetMovementBySourceAsync
    /// and the lot queries require AktifMi = 1 and IptalEdildi = 0, so the row drops out of both.
    /// Returns the affected row count.
    /// </summary>
    public async Task<int> CancelMovementAsync(SqliteConnection con, SqliteTransaction? tx, long id)
    {
        const string sql = @"UPDATE DepoHareketleri
SET AktifMi = 0,
    IptalEdildi = 1,
    GuncellemeTarihi = @Now
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new { Id = id, Now = DateTime.UtcNow.ToString("O") }, tx);
    }

    /// <summary>
    /// Shared insert path for batch and lot movements on a fresh connection; validation happens
    /// before the connection is opened.
    /// </summary>
    private async Task<long> InsertInternalAsync(
        long? partiId,
        long? stockItemId,
        long? stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        bool iptalEdildi,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        ValidateMovementIdentity(partiId, stockItemId, stockLotId);

        using var con = Open();

        const string sql = @"INSERT INTO DepoHareketleri
(
    PartiId, DepoId, HareketTuru, Tarih, Saat, Miktar, Birim, KaynakDepoId, HedefDepoId,
    StockItemId, StockLotId, KaynakModul, KaynakKayitId, KaynakTip, OtomatikOlustu, IptalEdildi,
    SorumluKisi, BelgeNo, Aciklama, Durum, KayitTarihi, GuncellemeTarihi, AktifMi
)
VALUES
(
    @PartiId, @DepoId, @HareketTuru, @Tarih, @Saat, @Miktar, @Birim, @KaynakDepoId, @HedefDepoId,
    @StockItemId, @StockLotId, @KaynakModul, @KaynakKayitId, @KaynakTip, @OtomatikOlustu, @IptalEdildi,
    @SorumluKisi, @BelgeNo, @Aciklama, @Durum, @KayitTarihi, @GuncellemeTarihi, 1
);
SELECT last_insert_rowid();";

        return await con.ExecuteScalarAsync<long>(sql, BuildParameters(
            null,
            partiId,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            iptalEdildi,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum));
    }

    /// <summary>
    /// Shared update path on a fresh connection. It validates first, then replaces every column in
    /// the SET list for the given Id.
    /// </summary>
    private async Task<int> UpdateInternalAsync(
        long id,
        long? partiId,
        long? stockItemId,
        long? stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        bool iptalEdildi,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        ValidateMovementIdentity(partiId, stockItemId, stockLotId);

        using var con = Open();

        const string sql = @"UPDATE DepoHareketleri
SET PartiId = @PartiId,
    DepoId = @DepoId,
    HareketTuru = @HareketTuru,
    Tarih = @Tarih,
    Saat = @Saat,
    Miktar = @Miktar,
    Birim = @Birim,
    KaynakDepoId = @KaynakDepoId,
    HedefDepoId = @HedefDepoId,
    StockItemId = @StockItemId,
    StockLotId = @StockLotId,
    KaynakModul = @KaynakModul,
    KaynakKayitId = @KaynakKayitId,
    KaynakTip = @KaynakTip,
    OtomatikOlustu = @OtomatikOlustu,
    IptalEdildi = @IptalEdildi,
    SorumluKisi = @SorumluKisi,
    BelgeNo = @BelgeNo,
    Aciklama = @Aciklama,
    Durum = @Durum,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, BuildParameters(
            id,
            partiId,
            stockItemId,
            stockLotId,
            depoId,
            hareketTuru,
            tarih,
            saat,
            miktar,
            birim,
            kaynakDepoId,
            hedefDepoId,
            kaynakModul,
            kaynakKayitId,
            kaynakTip,
            otomatikOlustu,
            iptalEdildi,
            sorumluKisi,
            belgeNo,
            aciklama,
            durum));
    }

    /// <summary>
    /// Builds the Dapper parameter object used by all inserts and updates. Blank or whitespace-only
    /// Saat, KaynakModul and KaynakTip become null and other values are trimmed, so " 09:30 " is
    /// stored as "09:30". Booleans become 1 or 0 to match the integer comparisons in the queries.
    /// KayitTarihi and GuncellemeTarihi get the same instant, so a new row's creation and update
    /// times are equal. Other strings are stored exactly as given.
    /// </summary>
    private static object BuildParameters(
        long? id,
        long? partiId,
        long? stockItemId,
        long? stockLotId,
        long depoId,
        string hareketTuru,
        string tarih,
        string? saat,
        double miktar,
        string birim,
        long? kaynakDepoId,
        long? hedefDepoId,
        string? kaynakModul,
        long? kaynakKayitId,
        string? kaynakTip,
        bool otomatikOlustu,
        bool iptalEdildi,
        string? sorumluKisi,
        string? belgeNo,
        string? aciklama,
        string durum)
    {
        var now = DateTime.UtcNow.ToString("O");

        return new
        {
            Id = id,
            PartiId = partiId,
            DepoId = depoId,
            HareketTuru = hareketTuru,
            Tarih = tarih,
            Saat = string.IsNullOrWhiteSpace(saat) ? null : saat.Trim(),
            Miktar = miktar,
            Birim = birim,
            KaynakDepoId = kaynakDepoId,
            HedefDepoId = hedefDepoId,
            StockItemId = stockItemId,
            StockLotId = stockLotId,
            KaynakModul = string.IsNullOrWhiteSpace(kaynakModul) ? null : kaynakModul.Trim(),
            KaynakKayitId = kaynakKayitId,
            KaynakTip = string.IsNullOrWhiteSpace(kaynakTip) ? null : kaynakTip.Trim(),
            OtomatikOlustu = otomatikOlustu ? 1 : 0,
            IptalEdildi = iptalEdildi ? 1 : 0,
            SorumluKisi = sorumluKisi,
            BelgeNo = belgeNo,
            Aciklama = aciklama,
            Durum = durum,
            KayitTarihi = now,
            GuncellemeTarihi = now
        };
    }

    /// <summary>
    /// Accepts a movement that has a positive batch id, or both a positive stock item id and a
    /// positive lot id. partiId 3 passes on its own; partiId null with stockItemId 5 and stockLotId
    /// 0 throws; a movement carrying both kinds passes.
    /// </summary>
    private static void ValidateMovementIdentity(long? partiId, long? stockItemId, long? stockLotId)
    {
        var hasParty = partiId.HasValue && partiId.Value > 0;
        var hasStockLot = stockItemId.HasValue && stockItemId.Value > 0 && stockLotId.HasValue && stockLotId.Value > 0;

        if (!hasParty && !hasStockLot)
            throw new InvalidOperationException("Depo hareketi için ya üretim partisi ya da stok ürün/lot bilgisi girilmelidir.");
    }
}
