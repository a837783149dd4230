/*
 * Keeps ready-seedling purchase records in a SQLite table through Dapper. Each public method opens
 * its own connection from DbPaths and disposes it when it returns. Reads join in supplier, batch
 * and area names to fill the row record. Insert and update first confirm that the chosen
 * production batch exists, and throw if it does not. Insert returns the new Id; update and delete
 * return the number of affected rows.
 */
using Microsoft.Data.Sqlite;
using Dapper;

namespace QuateVel.Data;

public sealed record ReadySeedlingPurchaseRow(
    long Id,
    long TedarikciId,
    string TedarikciAd,
    long PartiId,
    string PartiNo,
    string UrunAdi,
    string AlanAd,
    double Miktar,
    string Birim,
    double? OdenenTutar,
    string? FaturaNo,
    string Tarih,
    string? Notlar)
{
    /// <summary>
    /// When no batch matches, the LEFT JOINs make these columns null, and IsNullOrWhiteSpace treats
    /// null as blank. For example, an empty PartiNo with PartiId 7, UrunAdi "Domates" and no area
    /// gives "#7 | Domates | Alan yok".
    /// </summary>
    public string PartiEtiketi =>
        $"{(string.IsNullOrWhiteSpace(PartiNo) ? $"#{PartiId}" : PartiNo)} | {(string.IsNullOrWhiteSpace(UrunAdi) ? "Urun yok" : UrunAdi)} | {(string.IsNullOrWhiteSpace(AlanAd) ? "Alan yok" : AlanAd)}";
}

public sealed class ReadySeedlingPurchasesRepository
{
    /// <summary>
    /// Returns an already opened connection, and the caller must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(DbPaths.GetConnectionString());
        connection.Open();
        return connection;
    }

    public async Task<IReadOnlyList<ReadySeedlingPurchaseRow>> GetAllAsync()
    {
        await using var connection = Open();
        // The INNER JOIN leaves out purchases whose supplier row is missing, while the LEFT JOINs
        // keep purchases with no batch or area. The column aliases must match the record's
        // parameter names so Dapper can map them.
        const string sql = """
SELECT
    sa.Id,
    sa.TedarikciId,
    t.Ad AS TedarikciAd,
    sa.PartiId,
    p.PartiNo,
    p.UrunAdi,
    a.Ad AS AlanAd,
    sa.Miktar,
    sa.Birim,
    sa.OdenenTutar,
    sa.FaturaNo,
    sa.Tarih,
    sa.Notlar
FROM HazirFideAlimlari sa
INNER JOIN Tedarikciler t ON t.Id = sa.TedarikciId
LEFT JOIN UretimPartileri p ON p.Id = sa.PartiId
LEFT JOIN Alanlar a ON a.Id = p.AlanId
ORDER BY sa.Id DESC;
""";

        var rows = await connection.QueryAsync<ReadySeedlingPurchaseRow>(sql);
        return rows.ToList();
    }

    public async Task<long> InsertAsync(
        long tedarikciId,
        long partiId,
        double miktar,
        string birim,
        double? odenenTutar,
        string? faturaNo,
        string tarih,
        string? notlar)
    {
        await using var connection = Open();
        // The batch check runs before the write on the same connection, with no transaction around
        // the two steps.
        await EnsureBatchExistsAsync(connection, partiId);

        // last_insert_rowid() reads the Id of the row just inserted on this connection, and
        // ExecuteScalarAsync returns it.
        const string sql = """
INSERT INTO HazirFideAlimlari (TedarikciId, PartiId, Miktar, Birim, OdenenTutar, FaturaNo, Tarih, Notlar)
VALUES (@TedarikciId, @PartiId, @Miktar, @Birim, @OdenenTutar, @FaturaNo, @Tarih, @Notlar);
SELECT last_insert_rowid();
""";

        return await connection.ExecuteScalarAsync<long>(sql, new
        {
            TedarikciId = tedarikciId,
            PartiId = partiId,
            Miktar = miktar,
            Birim = birim,
            OdenenTutar = odenenTutar,
            FaturaNo = faturaNo,
            Tarih = tarih,
            Notlar = notlar
        });
    }

    public async Task<int> UpdateAsync(
        long id,
        long tedarikciId,
        long partiId,
        double miktar,
        string birim,
        double? odenenTutar,
        string? faturaNo,
        string tarih,
        string? notlar)
    {
        await using var connection = Open();
        await EnsureBatchExistsAsync(connection, partiId);

        const string sql = """
UPDATE HazirFideAlimlari
SET TedarikciId = @TedarikciId,
    PartiId = @PartiId,
    Miktar = @Miktar,
    Birim = @Birim,
    OdenenTutar = @OdenenTutar,
    FaturaNo = @FaturaNo,
    Tarih = @Tarih,
    Notlar = @Notlar
WHERE Id = @Id;
""";

        // Returns 0 when no purchase has the given Id.
        return await connection.ExecuteAsync(sql, new
        {
            Id = id,
            TedarikciId = tedarikciId,
            PartiId = partiId,
            Miktar = miktar,
            Birim = birim,
            OdenenTutar = odenenTutar,
            FaturaNo = faturaNo,
            Tarih = tarih,
            Notlar = notlar
        });
    }

    public async Task<int> DeleteAsync(long id)
    {
        await using var connection = Open();
        const string sql = "DELETE FROM HazirFideAlimlari WHERE Id = @Id;";
        // Returns 0 when the Id is not found.
        return await connection.ExecuteAsync(sql, new { Id = id });
    }

    private static async Task EnsureBatchExistsAsync(SqliteConnection connection, long partiId)
    {
        const string sql = "SELECT COUNT(1) FROM UretimPartileri WHERE Id = @PartiId;";
        var count = await connection.ExecuteScalarAsync<int>(sql, new { PartiId = partiId });
        // The count is 0 exactly when no batch has this Id.
        if (count == 0)
        {
            throw new InvalidOperationException("Geçerli bir üretim partisi seçin.");
        }
    }
}
