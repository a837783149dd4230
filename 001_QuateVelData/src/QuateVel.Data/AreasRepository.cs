/*
 * Reads and writes rows of the Alanlar table with Dapper over SQLite. Each public method opens its
 * own connection, runs one SQL statement and disposes the connection when it finishes. AreaRow
 * receives whole rows and AreaLookupRow only the three columns that GetLookupAsync selects.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// Nullable members accept NULL columns, and OlusturmaTarihi holds the text that InsertAsync
/// writes.
/// </summary>
public sealed class AreaRow
{
    public long Id { get; init; }
    public string Ad { get; init; } = string.Empty;
    public string Tur { get; init; } = string.Empty;
    public string? Konum { get; init; }
    public double? Metrekare { get; init; }
    public string? Notlar { get; init; }
    public string OlusturmaTarihi { get; init; } = string.Empty;
}

/// <summary>
/// Positional record, so Dapper fills it through its constructor from the Id, Ad and Tur columns.
/// </summary>
public sealed record AreaLookupRow(long Id, string Ad, string Tur);

public sealed class AreasRepository
{
    /// <summary>
    /// Returns a connection that is already open; the caller owns it and disposes it with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<AreaRow>> GetAllAsync()
    {
        using var con = Open();
        // Areas that share a name are listed with the higher Id first.
        var rows = await con.QueryAsync<AreaRow>("SELECT * FROM Alanlar ORDER BY Ad ASC, Id DESC;");
        return rows.ToList();
    }

    public async Task<IReadOnlyList<AreaLookupRow>> GetLookupAsync()
    {
        using var con = Open();
        var rows = await con.QueryAsync<AreaLookupRow>("SELECT Id, Ad, Tur FROM Alanlar ORDER BY Ad ASC;");
        return rows.ToList();
    }

    public async Task<long> InsertAsync(string ad, string tur, string? konum, double? metrekare, string? notlar)
    {
        using var con = Open();

        // Both statements run on one connection, so last_insert_rowid gives the Id of this row,
        // and ExecuteScalarAsync returns that Id.
        const string sql = @"INSERT INTO Alanlar (Ad, Tur, Konum, Metrekare, Notlar, OlusturmaTarihi)
VALUES (@Ad, @Tur, @Konum, @Metrekare, @Notlar, @OlusturmaTarihi);
SELECT last_insert_rowid();";

        // OlusturmaTarihi is stored as UTC text in the round-trip "O" format.
        return await con.ExecuteScalarAsync<long>(sql, new
        {
            Ad = ad,
            Tur = tur,
            Konum = konum,
            Metrekare = metrekare,
            Notlar = notlar,
            OlusturmaTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Returns the count of changed rows, which is 0 when no row has this id; OlusturmaTarihi is
    /// left as it was.
    /// </summary>
    public async Task<int> UpdateAsync(long id, string ad, string tur, string? konum, double? metrekare, string? notlar)
    {
        using var con = Open();

        const string sql = @"UPDATE Alanlar
SET Ad = @Ad,
    Tur = @Tur,
    Konum = @Konum,
    Metrekare = @Metrekare,
    Notlar = @Notlar
WHERE Id = @Id;";

        return await con.ExecuteAsync(sql, new { Id = id, Ad = ad, Tur = tur, Konum = konum, Metrekare = metrekare, Notlar = notlar });
    }

    /// <summary>
    /// Returns the count of deleted rows, which is 0 when no row has this id.
    /// </summary>
    public async Task<int> DeleteAsync(long id)
    {
        using var con = Open();
        return await con.ExecuteAsync("DELETE FROM Alanlar WHERE Id = @Id;", new { Id = id });
    }
}
