/*
 * Lists, searches, adds, edits and deletes rows of the Tedarikciler table through Dapper, each
 * call on its own opened and disposed SQLite connection. GetAllAsync returns full SupplierRow
 * records, and GetLookupAsync returns the narrower SupplierLookupRow. Both treat a blank search as
 * no filter and can restrict to, or sort by, the FavoriMi flag.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class SupplierRow
{
    public long Id { get; init; }
    public string Ad { get; init; } = string.Empty;
    public string Tur { get; init; } = string.Empty;
    public long FavoriMi { get; init; }
    public string? Telefon { get; init; }
    public string? Eposta { get; init; }
    public string? Adres { get; init; }
    public string? Notlar { get; init; }
    public string OlusturmaTarihi { get; init; } = string.Empty;

    /// <summary>
    /// Gives a star only when FavoriMi is exactly 1, and an empty string for any other value.
    /// </summary>
    public string FavoriEtiketi => FavoriMi == 1 ? "★" : string.Empty;
}

public sealed record SupplierLookupRow(long Id, string Ad, string Tur, long FavoriMi);

public sealed class SuppliersRepository
{
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<SupplierRow>> GetAllAsync(string? search = null, bool favoritesOnly = false)
    {
        using var con = Open();

        // A null @Search turns the text filter off. Otherwise each column is matched as a
        // substring, and IFNULL turns null columns into empty text so they simply fail to match.
        // The term is placed inside a LIKE pattern, so % and _ in it act as wildcards. Favorites
        // sort first, then Ad, then the newest Id.
        const string sql = @"
SELECT *
FROM Tedarikciler
WHERE (@Search IS NULL
       OR Ad LIKE '%' || @Search || '%'
       OR Tur LIKE '%' || @Search || '%'
       OR IFNULL(Telefon, '') LIKE '%' || @Search || '%'
       OR IFNULL(Eposta, '') LIKE '%' || @Search || '%'
       OR IFNULL(Adres, '') LIKE '%' || @Search || '%'
       OR IFNULL(Notlar, '') LIKE '%' || @Search || '%')
  AND (@FavoritesOnly = 0 OR FavoriMi = 1)
ORDER BY FavoriMi DESC, Ad ASC, Id DESC;";

        var rows = await con.QueryAsync<SupplierRow>(sql, new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            FavoritesOnly = favoritesOnly ? 1 : 0
        });

        return rows.ToList();
    }

    public async Task<IReadOnlyList<SupplierLookupRow>> GetLookupAsync(
        string? search = null,
        bool favoritesFirst = true,
        bool favoritesOnly = false)
    {
        using var con = Open();

        // Only Ad and Tur are searched here. With @FavoritesFirst = 0, the first sort key is the
        // constant 0 for every row, so the order falls through to Ad alone. With 1, rows whose
        // FavoriMi is 1 come first.
        const string sql = @"
SELECT Id, Ad, Tur, FavoriMi
FROM Tedarikciler
WHERE (@Search IS NULL
       OR Ad LIKE '%' || @Search || '%'
       OR Tur LIKE '%' || @Search || '%')
  AND (@FavoritesOnly = 0 OR FavoriMi = 1)
ORDER BY
    CASE WHEN @FavoritesFirst = 1 THEN FavoriMi ELSE 0 END DESC,
    Ad ASC;";

        var rows = await con.QueryAsync<SupplierLookupRow>(sql, new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            FavoritesFirst = favoritesFirst ? 1 : 0,
            FavoritesOnly = favoritesOnly ? 1 : 0
        });

        return rows.ToList();
    }

    public async Task<long> InsertAsync(string ad, string tur, bool favoriMi, string? telefon, string? eposta, string? adres, string? notlar)
    {
        using var con = Open();

        // OlusturmaTarihi is written once here as UTC round-trip text, and UpdateAsync never
        // changes it. Strings are stored untrimmed.
        const string sql = @"INSERT INTO Tedarikciler (Ad, Tur, FavoriMi, Telefon, Eposta, Adres, Notlar, OlusturmaTarihi)
VALUES (@Ad, @Tur, @FavoriMi, @Telefon, @Eposta, @Adres, @Notlar, @OlusturmaTarihi);
SELECT last_insert_rowid();";

        return await con.ExecuteScalarAsync<long>(sql, new
        {
            Ad = ad,
            Tur = tur,
            FavoriMi = favoriMi ? 1 : 0,
            Telefon = telefon,
            Eposta = eposta,
            Adres = adres,
            Notlar = notlar,
            OlusturmaTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    public async Task<int> UpdateAsync(long id, string ad, string tur, bool favoriMi, string? telefon, string? eposta, string? adres, string? notlar)
    {
        using var con = Open();

        const string sql = @"UPDATE Tedarikciler
SET Ad = @Ad,
    Tur = @Tur,
    FavoriMi = @FavoriMi,
    Telefon = @Telefon,
    Eposta = @Eposta,
    Adres = @Adres,
    Notlar = @Notlar
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            Ad = ad,
            Tur = tur,
            FavoriMi = favoriMi ? 1 : 0,
            Telefon = telefon,
            Eposta = eposta,
            Adres = adres,
            Notlar = notlar
        });
    }

    /// <summary>
    /// Removes the row outright and returns the affected count, which is 0 for an unknown Id.
    /// </summary>
    public async Task<int> DeleteAsync(long id)
    {
        using var con = Open();

        const string sql = "DELETE FROM Tedarikciler WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new { Id = id });
    }
}
