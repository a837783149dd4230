/*
 * Reads and writes production batch rows in the SQLite table UretimPartileri through Dapper,
 * joining Alanlar to get the area name. Each public method opens its own connection with Open and
 * disposes it when the method ends, so calls share no connection or transaction. GetAllAsync and
 * GetLookupAsync list batches newest first. GenerateNextPartyNoAsync builds a
 * year-product-sequence batch number that callers can pass to InsertAsync. UpdateAsync and
 * DeleteAsync return the number of affected rows.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// Row returned by GetAllAsync; there KalanMiktar is selected as the same column as
/// BaslangicMiktari, and AlanAd comes from a LEFT JOIN, so it is null when the batch has no
/// matching area.
/// </summary>
public sealed record ProductionBatchRow(
    long Id,
    string PartiNo,
    string BaslangicTarihi,
    string UrunAdi,
    string CesitAdi,
    string KaynakTuru,
    long? AlanId,
    string AlanAd,
    string Durum,
    double? BaslangicMiktari,
    string Birim,
    double? KalanMiktar,
    string Notlar,
    string OlusturmaTarihi);

/// <summary>
/// Smaller row returned by GetLookupAsync, with the same LEFT JOIN behaviour for AlanAd.
/// </summary>
public sealed record ProductionBatchLookupRow(
    long Id,
    string PartiNo,
    string UrunAdi,
    string Durum,
    string BaslangicTarihi,
    long? AlanId,
    string AlanAd);

public sealed class ProductionBatchesRepository
{
    /// <summary>
    /// Builds a fresh, already opened connection on each call; the caller owns it and disposes it
    /// through await using.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>
    /// Each filter that resolves to null switches its WHERE condition off, so calling with no
    /// arguments returns every batch ordered by descending Id. Search is a substring match on
    /// PartiNo, UrunAdi or CesitAdi, with a null CesitAdi compared as an empty string.
    /// </summary>
    public async Task<IReadOnlyList<ProductionBatchRow>> GetAllAsync(string? search = null, string? kaynakTuru = null, string? durum = null)
    {
        await using var con = Open();
        const string sql = """
        SELECT
            p.Id,
            p.PartiNo,
            p.BaslangicTarihi,
            p.UrunAdi,
            p.CesitAdi,
            p.KaynakTuru,
            p.AlanId,
            a.Ad AS AlanAd,
            p.Durum,
            p.BaslangicMiktari,
            p.Birim,
            p.BaslangicMiktari AS KalanMiktar,
            p.Notlar,
            p.OlusturmaTarihi
        FROM UretimPartileri p
        LEFT JOIN Alanlar a ON a.Id = p.AlanId
        WHERE (@Search IS NULL
                OR p.PartiNo LIKE '%' || @Search || '%'
                OR p.UrunAdi LIKE '%' || @Search || '%'
                OR IFNULL(p.CesitAdi, '') LIKE '%' || @Search || '%')
          AND (@KaynakTuru IS NULL OR p.KaynakTuru = @KaynakTuru)
          AND (@Durum IS NULL OR p.Durum = @Durum)
        ORDER BY p.Id DESC;
        """;

        var rows = await con.QueryAsync<ProductionBatchRow>(sql, new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            KaynakTuru = NormalizeFilter(kaynakTuru),
            Durum = NormalizeFilter(durum),
        });
        return rows.ToList();
    }

    /// <summary>
    /// Example: urunAdi "Domates" with no date gives the prefix "{current year}-DOMA-". If the
    /// newest matching PartiNo ends in "-007", the result ends in "-008". With no match the
    /// sequence starts at 001.
    /// </summary>
    public async Task<string> GenerateNextPartyNoAsync(string? urunAdi, DateTime? baslangicTarihi = null)
    {
        await using var con = Open();

        var year = (baslangicTarihi ?? DateTime.Today).Year;
        var productCode = BuildProductCode(urunAdi);
        var prefix = $"{year}-{productCode}-";

        // Takes the matching row with the highest Id rather than the highest sequence, so the
        // result depends on insertion order.
        const string sql = """
        SELECT PartiNo
        FROM UretimPartileri
        WHERE PartiNo LIKE @Prefix || '%'
        ORDER BY Id DESC
        LIMIT 1;
        """;

        var last = await con.ExecuteScalarAsync<string?>(sql, new { Prefix = prefix });
        var next = 1;

        if (!string.IsNullOrWhiteSpace(last))
        {
            var segments = last.Split('-', StringSplitOptions.None);
            // If the last segment is not an integer, next stays 1. The format 000 pads to at least
            // three digits, so 1000 is written in full.
            if (segments.Length > 0 && int.TryParse(segments[^1], out var lastSeq))
            {
                next = lastSeq + 1;
            }
        }

        return $"{prefix}{next:000}";
    }

    /// <summary>
    /// Returns every batch with no filtering, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ProductionBatchLookupRow>> GetLookupAsync()
    {
        await using var con = Open();

        const string sql = """
        SELECT
            p.Id,
            p.PartiNo,
            p.UrunAdi,
            p.Durum,
            p.BaslangicTarihi,
            p.AlanId,
            a.Ad AS AlanAd
        FROM UretimPartileri p
        LEFT JOIN Alanlar a ON a.Id = p.AlanId
        ORDER BY p.Id DESC;
        """;

        var rows = await con.QueryAsync<ProductionBatchLookupRow>(sql);
        return rows.ToList();
    }

    public async Task<long> InsertAsync(
        string partiNo,
        string baslangicTarihi,
        string urunAdi,
        string cesitAdi,
        string kaynakTuru,
        long? alanId,
        string durum,
        double? baslangicMiktari,
        string birim,
        string notlar)
    {
        await using var con = Open();

        // The INSERT and last_insert_rowid run on the same connection in one command, so the
        // returned Id belongs to this insert.
        const string sql = """
        INSERT INTO UretimPartileri
        (
            PartiNo,
            BaslangicTarihi,
            UrunAdi,
            CesitAdi,
            KaynakTuru,
            AlanId,
            Durum,
            BaslangicMiktari,
            Birim,
            Notlar,
            OlusturmaTarihi
        )
        VALUES
        (
            @PartiNo,
            @BaslangicTarihi,
            @UrunAdi,
            @CesitAdi,
            @KaynakTuru,
            @AlanId,
            @Durum,
            @BaslangicMiktari,
            @Birim,
            @Notlar,
            @OlusturmaTarihi
        );
        SELECT last_insert_rowid();
        """;

        // OlusturmaTarihi is stamped here as UTC in round-trip "O" format; callers cannot supply
        // it.
        return await con.ExecuteScalarAsync<long>(sql, new
        {
            PartiNo = partiNo,
            BaslangicTarihi = baslangicTarihi,
            UrunAdi = urunAdi,
            CesitAdi = cesitAdi,
            KaynakTuru = kaynakTuru,
            AlanId = alanId,
            Durum = durum,
            BaslangicMiktari = baslangicMiktari,
            Birim = birim,
            Notlar = notlar,
            OlusturmaTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Overwrites every editable column. OlusturmaTarihi is left unchanged, and the method returns
    /// 0 when no row has the given id.
    /// </summary>
    public async Task<int> UpdateAsync(
        long id,
        string partiNo,
        string baslangicTarihi,
        string urunAdi,
        string cesitAdi,
        string kaynakTuru,
        long? alanId,
        string durum,
        double? baslangicMiktari,
        string birim,
        string notlar)
    {
        await using var con = Open();

        const string sql = """
        UPDATE UretimPartileri
        SET PartiNo = @PartiNo,
            BaslangicTarihi = @BaslangicTarihi,
            UrunAdi = @UrunAdi,
            CesitAdi = @CesitAdi,
            KaynakTuru = @KaynakTuru,
            AlanId = @AlanId,
            Durum = @Durum,
            BaslangicMiktari = @BaslangicMiktari,
            Birim = @Birim,
            Notlar = @Notlar
        WHERE Id = @Id;
        """;

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            PartiNo = partiNo,
            BaslangicTarihi = baslangicTarihi,
            UrunAdi = urunAdi,
            CesitAdi = cesitAdi,
            KaynakTuru = kaynakTuru,
            AlanId = alanId,
            Durum = durum,
            BaslangicMiktari = baslangicMiktari,
            Birim = birim,
            Notlar = notlar
        });
    }

    /// <summary>
    /// Returns 0 when no row has the given id.
    /// </summary>
    public async Task<int> DeleteAsync(long id)
    {
        await using var con = Open();
        return await con.ExecuteAsync("DELETE FROM UretimPartileri WHERE Id = @Id;", new { Id = id });
    }

    /// <summary>
    /// Blank values and "Tum" or "Tüm" in any letter case mean no filter. Any other value is
    /// trimmed. The comparison uses the untrimmed value, so " Tum " is kept as a literal filter.
    /// </summary>
    private static string? NormalizeFilter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value, "Tum", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Tüm", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases the first four. Example: "Biber 2" becomes
    /// "Biber2", then "BIBE". A null name, or one with no letters or digits, gives "GEN".
    /// </summary>
    private static string BuildProductCode(string? urunAdi)
    {
        var cleaned = new string((urunAdi ?? "GEN")
            .Where(char.IsLetterOrDigit)
            .ToArray());

        var shortCode = cleaned.Length > 0
            ? cleaned[..Math.Min(4, cleaned.Length)].ToUpperInvariant()
            : "GEN";

        return shortCode;
    }
}
