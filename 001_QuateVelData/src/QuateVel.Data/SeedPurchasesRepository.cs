/*
 * Reads, adds, changes and deletes seed purchase records in the TohumAlimlari SQLite table through
 * Dapper. Each public method opens its own connection from DbPaths and disposes it when done.
 * Reads join in the supplier, production batch and field names and return them as SeedPurchaseRow
 * values. Insert and update first check on the same connection that the chosen batch exists, and
 * throw before writing if it does not.
 */
using Dapper;

namespace QuateVel.Data;

public sealed record SeedPurchaseRow(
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
    string FaturaNo,
    string Tarih,
    string Notlar)
{
    /// <summary>
    /// Blank parts get fallbacks because the left joins in GetAllAsync can leave batch and field
    /// names null. For example, PartiId 7 with no PartiNo, product "Domates" and no field gives "#7
    /// | Domates | Alan yok".
    /// </summary>
    public string PartiEtiketi => $"{(string.IsNullOrWhiteSpace(PartiNo) ? $"#{PartiId}" : PartiNo)} | {(string.IsNullOrWhiteSpace(UrunAdi) ? "Urun yok" : UrunAdi)} | {(string.IsNullOrWhiteSpace(AlanAd) ? "Alan yok" : AlanAd)}";
}

public sealed class SeedPurchasesRepository
{
    /// <summary>
    /// Returns an already opened connection, and the caller must dispose it; every public method
    /// does so with a using declaration.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        var con = new Microsoft.Data.Sqlite.SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<SeedPurchaseRow>> GetAllAsync()
    {
        using var con = Open();
        // The inner join on suppliers drops purchases whose supplier row is missing. The left
        // joins keep purchases with a missing batch or field, leaving those names null. Newest ids
        // come first.
        const string sql = @"SELECT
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
FROM TohumAlimlari sa
INNER JOIN Tedarikciler t ON t.Id = sa.TedarikciId
LEFT JOIN UretimPartileri p ON p.Id = sa.PartiId
LEFT JOIN Alanlar a ON a.Id = p.AlanId
ORDER BY sa.Id DESC;";
        var rows = await con.QueryAsync<SeedPurchaseRow>(sql);
        return rows.ToList();
    }

    public async Task<long> InsertAsync(
        long tedarikciId,
        long partiId,
        double miktar,
        string? birim,
        double? odenenTutar,
        string? faturaNo,
        string? tarih,
        string? notlar)
    {
        using var con = Open();
        // Runs before the INSERT, so a missing batch throws and no row is written.
        await EnsureBatchExistsAsync(con, partiId);
        const string sql = @"INSERT INTO TohumAlimlari (TedarikciId, PartiId, Miktar, Birim, OdenenTutar, FaturaNo, Tarih, Notlar)
VALUES (@TedarikciId, @PartiId, @Miktar, @Birim, @OdenenTutar, @FaturaNo, @Tarih, @Notlar);
SELECT last_insert_rowid();";
        return await con.ExecuteScalarAsync<long>(
            sql,
            new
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
        string? birim,
        double? odenenTutar,
        string? faturaNo,
        string? tarih,
        string? notlar)
    {
        using var con = Open();
        await EnsureBatchExistsAsync(con, partiId);
        const string sql = @"UPDATE TohumAlimlari
SET TedarikciId = @TedarikciId,
    PartiId = @PartiId,
    Miktar = @Miktar,
    Birim = @Birim,
    OdenenTutar = @OdenenTutar,
    FaturaNo = @FaturaNo,
    Tarih = @Tarih,
    Notlar = @Notlar
WHERE Id = @Id;";
        // Returns the number of rows changed, which is 0 when no purchase has this id.
        return await con.ExecuteAsync(
            sql,
            new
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
        using var con = Open();
        // Returns the number of rows deleted, which is 0 for an unknown id; unlike insert and
        // update, no batch check is made.
        return await con.ExecuteAsync("DELETE FROM TohumAlimlari WHERE Id = @Id;", new { Id = id });
    }

    /// <summary>
    /// Takes the caller's open connection so the check shares its connection. A count of 0 raises
    /// InvalidOperationException with a message shown in Turkish.
    /// </summary>
    private static async Task EnsureBatchExistsAsync(Microsoft.Data.Sqlite.SqliteConnection con, long partiId)
    {
        var batchCount = await con.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM UretimPartileri WHERE Id = @PartiId;", new { PartiId = partiId });
        if (batchCount == 0)
        {
            throw new InvalidOperationException("Geçerli bir üretim partisi seçin.");
        }
    }
}
