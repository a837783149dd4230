/*
 * Stores and queries user accounts in the Kullanicilar table, each method opening and disposing
 * its own SQLite connection. Usernames are trimmed on the way in and compared with lower() on both
 * sides. Roles are stored as the UserRole member name, and password hashes arrive already
 * computed. The writers stamp GuncellemeTarihi with the current UTC time in round-trip format.
 */
using QuateVel.Core.Security;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class UsersRepository
{
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(DbPaths.GetConnectionString());
        connection.Open();
        return connection;
    }

    public async Task<long> GetTotalCountAsync()
    {
        using var connection = Open();
        return await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kullanicilar;");
    }

    public async Task<long> GetActiveAdministratorCountAsync()
    {
        using var connection = Open();
        // Counts active rows whose Rol text equals the name of UserRole.Yonetici. InsertAsync and
        // UpdateAsync also store roles with ToString, so the comparison matches what they write.
        return await connection.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*)
FROM Kullanicilar
WHERE AktifMi = 1 AND Rol = @Rol;",
            new { Rol = UserRole.Yonetici.ToString() });
    }

    public Task<long> GetActiveAdminCountAsync() => GetActiveAdministratorCountAsync();
    /// <summary>
    /// excludingId leaves one row out of the check, so editing user 5 without renaming them does
    /// not collide with user 5 itself. A null excludingId checks every row. SQLite's built-in
    /// lower() folds only ASCII letters, so names that differ only in non-ASCII case count as
    /// distinct.
    /// </summary>
    public async Task<bool> UsernameExistsAsync(string kullaniciAdi, long? excludingId = null)
    {
        using var connection = Open();
        var count = await connection.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*)
FROM Kullanicilar
WHERE lower(KullaniciAdi) = lower(@KullaniciAdi)
  AND (@Id IS NULL OR Id <> @Id);",
            new { KullaniciAdi = kullaniciAdi.Trim(), Id = excludingId });

        return count > 0;
    }

    public async Task<UserRow?> GetByUsernameAsync(string kullaniciAdi)
    {
        using var connection = Open();
        // LIMIT 1 stops QuerySingleOrDefault from throwing when several rows differ only in case.
        // Returns null when nothing matches.
        return await connection.QuerySingleOrDefaultAsync<UserRow>(
            @"SELECT *
FROM Kullanicilar
WHERE lower(KullaniciAdi) = lower(@KullaniciAdi)
LIMIT 1;",
            new { KullaniciAdi = kullaniciAdi.Trim() });
    }

    public async Task<UserRow?> GetByIdAsync(long id)
    {
        using var connection = Open();
        return await connection.QuerySingleOrDefaultAsync<UserRow>(
            @"SELECT *
FROM Kullanicilar
WHERE Id = @Id;",
            new { Id = id });
    }

    /// <summary>
    /// Returns the active administrator with the lowest Id, even when there are several, or null
    /// when there is none.
    /// </summary>
    public async Task<UserRow?> GetSingleActiveAdminAsync()
    {
        using var connection = Open();
        return await connection.QuerySingleOrDefaultAsync<UserRow>(
            @"SELECT *
FROM Kullanicilar
WHERE AktifMi = 1
  AND Rol = @Rol
ORDER BY Id ASC
LIMIT 1;",
            new { Rol = UserRole.Yonetici.ToString() });
    }

    public async Task<IReadOnlyList<UserRow>> GetAllAsync(string? search = null)
    {
        using var connection = Open();
        var rows = await connection.QueryAsync<UserRow>(
            @"SELECT *
FROM Kullanicilar
WHERE @Search IS NULL
   OR AdSoyad LIKE '%' || @Search || '%'
   OR KullaniciAdi LIKE '%' || @Search || '%'
   OR Rol LIKE '%' || @Search || '%'
ORDER BY AktifMi DESC, AdSoyad ASC, Id ASC;",
            new { Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim() });

        return rows.ToList();
    }

    /// <summary>
    /// Username uniqueness is not checked here; UsernameExistsAsync is the check on offer.
    /// SonGirisTarihi starts as NULL, and the creation and update dates get the same timestamp.
    /// </summary>
    public async Task<long> InsertAsync(string adSoyad, string kullaniciAdi, string sifreHash, UserRole rol, bool aktifMi)
    {
        using var connection = Open();
        var now = DateTime.UtcNow.ToString("O");

        return await connection.ExecuteScalarAsync<long>(
            @"INSERT INTO Kullanicilar
(AdSoyad, KullaniciAdi, SifreHash, Rol, AktifMi, SonGirisTarihi, OlusturmaTarihi, GuncellemeTarihi)
VALUES
(@AdSoyad, @KullaniciAdi, @SifreHash, @Rol, @AktifMi, NULL, @Now, @Now);
SELECT last_insert_rowid();",
            new
            {
                AdSoyad = adSoyad.Trim(),
                KullaniciAdi = kullaniciAdi.Trim(),
                SifreHash = sifreHash,
                Rol = rol.ToString(),
                AktifMi = aktifMi ? 1 : 0,
                Now = now
            });
    }

    public async Task<int> UpdateAsync(long id, string adSoyad, string kullaniciAdi, UserRole rol, bool aktifMi, string? sifreHash)
    {
        using var connection = Open();
        var now = DateTime.UtcNow.ToString("O");

        // A null or blank sifreHash is sent as NULL, and COALESCE then keeps the stored hash. So
        // passing null updates every other field but leaves the password as it was.
        return await connection.ExecuteAsync(
            @"UPDATE Kullanicilar
SET AdSoyad = @AdSoyad,
    KullaniciAdi = @KullaniciAdi,
    Rol = @Rol,
    AktifMi = @AktifMi,
    SifreHash = COALESCE(@SifreHash, SifreHash),
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
            new
            {
                Id = id,
                AdSoyad = adSoyad.Trim(),
                KullaniciAdi = kullaniciAdi.Trim(),
                Rol = rol.ToString(),
                AktifMi = aktifMi ? 1 : 0,
                SifreHash = string.IsNullOrWhiteSpace(sifreHash) ? null : sifreHash,
                Now = now
            });
    }

    public async Task<int> UpdateLastLoginAsync(long id)
    {
        using var connection = Open();
        var now = DateTime.UtcNow.ToString("O");
        // Sets the login time and the update time to the same value.
        return await connection.ExecuteAsync(
            @"UPDATE Kullanicilar
SET SonGirisTarihi = @Now,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
            new { Id = id, Now = now });
    }

    /// <summary>
    /// Writes the given hash as is, unlike UpdateAsync, which keeps the stored hash when given a
    /// blank one.
    /// </summary>
    public async Task<int> UpdatePasswordHashAsync(long id, string passwordHash)
    {
        using var connection = Open();
        var now = DateTime.UtcNow.ToString("O");
        return await connection.ExecuteAsync(
            @"UPDATE Kullanicilar
SET SifreHash = @SifreHash,
    GuncellemeTarihi = @Now
WHERE Id = @Id;",
            new { Id = id, SifreHash = passwordHash, Now = now });
    }
}
