/*
 * Reads and writes rows of the SQLite table Depolar through Dapper, returning them as DepotRow or
 * DepotLookupRow objects. Every public method opens its own connection through Open, runs one
 * command and disposes the connection before returning, so no connection or state is shared
 * between calls. The flag AktifMi is written as 1 or 0 and read back as a long.
 */
using QuateVel.Core;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class DepotsRepository
{
    /// <summary>
    /// Builds a new connection from DbPaths and opens it; each caller owns the result and disposes
    /// it with await using.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(DbPaths.GetConnectionString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Dapper maps columns onto DepotRow properties by name, so SELECT * depends on the column
    /// names matching that class; rows come newest Id first.
    /// </summary>
    public async Task<IReadOnlyList<DepotRow>> GetAllAsync()
    {
        await using var con = Open();

        var rows = await con.QueryAsync<DepotRow>(
            "SELECT * FROM Depolar ORDER BY Id DESC;");

        return rows.ToList();
    }

    public async Task<IReadOnlyList<DepotLookupRow>> GetLookupAsync(bool onlyActive = true)
    {
        await using var con = Open();

        var rows = await con.QueryAsync<DepotLookupRow>(
            """
            SELECT Id, Ad, Tur, AktifMi
            FROM Depolar
            WHERE (@OnlyActive = 0 OR AktifMi = 1)
            ORDER BY Ad ASC;
            """,
            new
            {
                OnlyActive = onlyActive ? 1 : 0
            });

        return rows.ToList();
    }

    /// <summary>
    /// Both statements run in one command on the same connection, so last_insert_rowid returns the
    /// Id of this insert; the creation time is stored as round-trip "O" UTC text.
    /// </summary>
    public async Task<long> InsertAsync(
        string ad,
        string tur,
        double? sicaklik,
        double? nem,
        string? konum,
        string? bolumKodu,
        double? kapasite,
        string? kapasiteBirim,
        bool aktifMi,
        string? notlar)
    {
        await using var con = Open();

        return await con.ExecuteScalarAsync<long>(
            """
            INSERT INTO Depolar
            (
                Ad, Tur, Sicaklik, Nem, Konum, BolumKodu, Kapasite,
                KapasiteBirim, AktifMi, Notlar, OlusturmaTarihi
            )
            VALUES
            (
                @Ad, @Tur, @Sicaklik, @Nem, @Konum, @BolumKodu, @Kapasite,
                @KapasiteBirim, @AktifMi, @Notlar, @OlusturmaTarihi
            );
            SELECT last_insert_rowid();
            """,
            new
            {
                Ad = ad,
                Tur = tur,
                Sicaklik = sicaklik,
                Nem = nem,
                Konum = konum,
                BolumKodu = bolumKodu,
                Kapasite = kapasite,
                KapasiteBirim = kapasiteBirim,
                AktifMi = aktifMi ? 1 : 0,
                Notlar = notlar,
                OlusturmaTarihi = DateTime.UtcNow.ToString("O")
            });
    }

    /// <summary>
    /// Returns the number of rows changed, 0 when no row has this id; OlusturmaTarihi is not in
    /// SET, so the creation time is kept.
    /// </summary>
    public async Task<int> UpdateAsync(
        long id,
        string ad,
        string tur,
        double? sicaklik,
        double? nem,
        string? konum,
        string? bolumKodu,
        double? kapasite,
        string? kapasiteBirim,
        bool aktifMi,
        string? notlar)
    {
        await using var con = Open();

        return await con.ExecuteAsync(
            """
            UPDATE Depolar
            SET Ad = @Ad,
                Tur = @Tur,
                Sicaklik = @Sicaklik,
                Nem = @Nem,
                Konum = @Konum,
                BolumKodu = @BolumKodu,
                Kapasite = @Kapasite,
                KapasiteBirim = @KapasiteBirim,
                AktifMi = @AktifMi,
                Notlar = @Notlar
            WHERE Id = @Id;
            """,
            new
            {
                Id = id,
                Ad = ad,
                Tur = tur,
                Sicaklik = sicaklik,
                Nem = nem,
                Konum = konum,
                BolumKodu = bolumKodu,
                Kapasite = kapasite,
                KapasiteBirim = kapasiteBirim,
                AktifMi = aktifMi ? 1 : 0,
                Notlar = notlar
            });
    }

    /// <summary>
    /// Returns the number of rows removed, 0 when the id does not exist.
    /// </summary>
    public async Task<int> DeleteAsync(long id)
    {
        await using var con = Open();

        return await con.ExecuteAsync(
            "DELETE FROM Depolar WHERE Id = @Id;",
            new { Id = id });
    }
}

/// <summary>
/// AktifMi is a long because the column holds the integer 1 or 0; OlusturmaTarihi holds the text
/// written by InsertAsync.
/// </summary>
public sealed class DepotRow
{
    public long Id { get; init; }
    public string Ad { get; init; } = string.Empty;
    public string Tur { get; init; } = string.Empty;
    public double? Sicaklik { get; init; }
    public double? Nem { get; init; }
    public string? Konum { get; init; }
    public string? BolumKodu { get; init; }
    public double? Kapasite { get; init; }
    public string? KapasiteBirim { get; init; }
    public long AktifMi { get; init; }
    public string? Notlar { get; init; }
    public string OlusturmaTarihi { get; init; } = string.Empty;
}

/// <summary>
/// Dapper fills this positional record from the four columns selected in GetLookupAsync, so their
/// names and types must match these parameters.
/// </summary>
public sealed record DepotLookupRow(
    long Id,
    string Ad,
    string Tur,
    long AktifMi);
