/*
 * Reads and writes customer records in the SQLite table Musteriler through Dapper, mapping rows
 * onto CustomerRow for full listings and CustomerLookupRow for slim pick lists. Each public method
 * opens its own connection through Open and disposes it before returning, so no connection or
 * transaction is shared between calls. Inserts and updates take their parameters from
 * BuildParameters, which stamps the current UTC time. Deletion is soft: the row stays, its active
 * flag is set to 0 and its update time is refreshed.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class CustomerRow
{
    public long Id { get; init; }
    public string FirmaAdi { get; init; } = string.Empty;
    public string? YetkiliKisi { get; init; }
    public string? Telefon { get; init; }
    public string? Telefon2 { get; init; }
    public string? Eposta { get; init; }
    public string? Adres { get; init; }
    public string? Il { get; init; }
    public string? Ilce { get; init; }
    public string? VergiNo { get; init; }
    public string? VergiDairesi { get; init; }
    public string? Notlar { get; init; }
    /// <summary>
    /// Written as 1 or 0 by this repository, and the listing filters test it against 1.
    /// </summary>
    public long AktifMi { get; init; }
    /// <summary>
    /// Holds text from DateTime.ToString("O"), the ISO 8601 round-trip form of a UTC time.
    /// </summary>
    public string OlusturmaTarihi { get; init; } = string.Empty;
    public string? GuncellemeTarihi { get; init; }
}

public sealed class CustomerLookupRow
{
    public long Id { get; init; }
    public string FirmaAdi { get; init; } = string.Empty;
    public string? YetkiliKisi { get; init; }
    public long AktifMi { get; init; }
}

public sealed class CustomersRepository
{
    /// <summary>
    /// Hands back an already opened connection that the caller owns and must dispose; every caller
    /// here does so with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<CustomerRow>> GetAllAsync(string? search = null, bool activeOnly = false)
    {
        using var con = Open();

        // A null @Search turns the text filter off; otherwise a row matches when the trimmed text
        // appears anywhere in any listed column. IFNULL turns a missing value into an empty
        // string, so its comparison is a plain false. Active rows sort first, then by name, and
        // rows sharing a name show the highest Id first.
        const string sql = "SELECT *\n" +
"FROM Musteriler\n" +
"WHERE (@Search IS NULL\n" +
"       OR FirmaAdi LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(YetkiliKisi, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(Telefon, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(Telefon2, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(Eposta, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(Il, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(Ilce, '') LIKE '%' || @Search || '%'\n" +
"       OR IFNULL(VergiNo, '') LIKE '%' || @Search || '%')\n" +
"  AND (@ActiveOnly = 0 OR AktifMi = 1)\n" +
"ORDER BY AktifMi DESC, FirmaAdi ASC, Id DESC;";

        // Blank or whitespace-only input becomes null and returns every row; input such as "  abc
        // " is searched as "abc".
        var rows = await con.QueryAsync<CustomerRow>(sql, new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            ActiveOnly = activeOnly ? 1 : 0
        });

        return rows.ToList();
    }

    /// <summary>
    /// Unlike GetAllAsync, this defaults to active customers only.
    /// </summary>
    public async Task<IReadOnlyList<CustomerLookupRow>> GetLookupAsync(bool activeOnly = true)
    {
        using var con = Open();

        const string sql = "SELECT Id, FirmaAdi, YetkiliKisi, AktifMi\n" +
"FROM Musteriler\n" +
"WHERE (@ActiveOnly = 0 OR AktifMi = 1)\n" +
"ORDER BY FirmaAdi ASC;";

        var rows = await con.QueryAsync<CustomerLookupRow>(sql, new
        {
            ActiveOnly = activeOnly ? 1 : 0
        });

        return rows.ToList();
    }

    public async Task<long> InsertAsync(
        string firmaAdi,
        string? yetkiliKisi,
        string? telefon,
        string? telefon2,
        string? eposta,
        string? adres,
        string? il,
        string? ilce,
        string? vergiNo,
        string? vergiDairesi,
        string? notlar,
        bool aktifMi)
    {
        using var con = Open();

        // Both statements run in one command on the same connection, so last_insert_rowid reports
        // the row this insert just created, and that value is the method's result.
        const string sql = "INSERT INTO Musteriler\n" +
"(\n" +
"    FirmaAdi, YetkiliKisi, Telefon, Telefon2, Eposta, Adres, Il, Ilce,\n" +
"    VergiNo, VergiDairesi, Notlar, AktifMi, OlusturmaTarihi, GuncellemeTarihi\n" +
")\n" +
"VALUES\n" +
"(\n" +
"    @FirmaAdi, @YetkiliKisi, @Telefon, @Telefon2, @Eposta, @Adres, @Il, @Ilce,\n" +
"    @VergiNo, @VergiDairesi, @Notlar, @AktifMi, @OlusturmaTarihi, @GuncellemeTarihi\n" +
");\n" +
"SELECT last_insert_rowid();";

        // No id exists yet, so null is passed; the INSERT never refers to @Id.
        return await con.ExecuteScalarAsync<long>(sql, BuildParameters(
            null,
            firmaAdi,
            yetkiliKisi,
            telefon,
            telefon2,
            eposta,
            adres,
            il,
            ilce,
            vergiNo,
            vergiDairesi,
            notlar,
            aktifMi));
    }

    public async Task<int> UpdateAsync(
        long id,
        string firmaAdi,
        string? yetkiliKisi,
        string? telefon,
        string? telefon2,
        string? eposta,
        string? adres,
        string? il,
        string? ilce,
        string? vergiNo,
        string? vergiDairesi,
        string? notlar,
        bool aktifMi)
    {
        using var con = Open();

        const string sql = "UPDATE Musteriler\n" +
"SET FirmaAdi = @FirmaAdi,\n" +
"    YetkiliKisi = @YetkiliKisi,\n" +
"    Telefon = @Telefon,\n" +
"    Telefon2 = @Telefon2,\n" +
"    Eposta = @Eposta,\n" +
"    Adres = @Adres,\n" +
"    Il = @Il,\n" +
"    Ilce = @Ilce,\n" +
"    VergiNo = @VergiNo,\n" +
"    VergiDairesi = @VergiDairesi,\n" +
"    Notlar = @Notlar,\n" +
"    AktifMi = @AktifMi,\n" +
"    GuncellemeTarihi = @GuncellemeTarihi\n" +
"WHERE Id = @Id;";

        // Returns the number of rows changed, which is 0 when no customer has this id. The UPDATE
        // leaves OlusturmaTarihi untouched, so the creation time survives edits.
        return await con.ExecuteAsync(sql, BuildParameters(
            id,
            firmaAdi,
            yetkiliKisi,
            telefon,
            telefon2,
            eposta,
            adres,
            il,
            ilce,
            vergiNo,
            vergiDairesi,
            notlar,
            aktifMi));
    }

    /// <summary>
    /// Returns the number of affected rows. Calling it again on a row that is already inactive
    /// still matches that row and moves its update time forward.
    /// </summary>
    public async Task<int> SoftDeleteAsync(long id)
    {
        using var con = Open();

        const string sql = "UPDATE Musteriler\n" +
"SET AktifMi = 0,\n" +
"    GuncellemeTarihi = @Now\n" +
"WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            Now = DateTime.UtcNow.ToString("O")
        });
    }

    private static object BuildParameters(
        long? id,
        string firmaAdi,
        string? yetkiliKisi,
        string? telefon,
        string? telefon2,
        string? eposta,
        string? adres,
        string? il,
        string? ilce,
        string? vergiNo,
        string? vergiDairesi,
        string? notlar,
        bool aktifMi)
    {
        // A single timestamp is taken once, so an insert gets identical creation and update times.
        var now = DateTime.UtcNow.ToString("O");

        // Dapper binds these properties by name to the @ placeholders, so renaming a property here
        // breaks the SQL binding.
        return new
        {
            Id = id,
            FirmaAdi = firmaAdi,
            YetkiliKisi = yetkiliKisi,
            Telefon = telefon,
            Telefon2 = telefon2,
            Eposta = eposta,
            Adres = adres,
            Il = il,
            Ilce = ilce,
            VergiNo = vergiNo,
            VergiDairesi = vergiDairesi,
            Notlar = notlar,
            AktifMi = aktifMi ? 1 : 0,
            OlusturmaTarihi = now,
            GuncellemeTarihi = now
        };
    }
}
