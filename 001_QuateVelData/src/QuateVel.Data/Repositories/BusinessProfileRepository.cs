/*
 * Reads and writes one business-profile record in the SQLite table IsletmeBilgileri through
 * Dapper, always at Id 1. Each public method opens its own connection through Open and disposes it
 * when the method ends. GetAsync returns that row, or null before anything has been saved.
 * UpsertAsync inserts the row on first save and updates it in place afterwards, trimming the text
 * values and storing blank optional fields as NULL.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data
{
    /// <summary>
    /// Dapper fills these properties by matching the selected column names, so renaming a property
    /// breaks the mapping unless the column is renamed too.
    /// </summary>
    public sealed class BusinessProfileRow
    {
        public long Id { get; init; }
        public string IsletmeAdi { get; init; } = string.Empty;
        public string? YetkiliAdSoyadi { get; init; }
        public string? Telefon { get; init; }
        public string? Eposta { get; init; }
        public string? Adres { get; init; }
        public string? Notlar { get; init; }
        public string OlusturmaTarihi { get; init; } = string.Empty;
        public string? GuncellemeTarihi { get; init; }
    }

    public sealed class BusinessProfileRepository
    {
        /// <summary>
        /// Builds a new connection from DbPaths and opens it; the caller owns it and disposes it
        /// through its using declaration.
        /// </summary>
        private SqliteConnection Open()
        {
            var con = new SqliteConnection(DbPaths.GetConnectionString());
            con.Open();
            return con;
        }

        public async Task<BusinessProfileRow?> GetAsync()
        {
            using var con = Open();

            // The profile is a single row pinned to Id 1, so QuerySingleOrDefault yields null when
            // no profile has been saved yet.
            const string sql = """
            SELECT *
            FROM IsletmeBilgileri
            WHERE Id = 1
            LIMIT 1;
            """;

            return await con.QuerySingleOrDefaultAsync<BusinessProfileRow>(sql);
        }

        public async Task UpsertAsync(
            string isletmeAdi,
            string? yetkiliAdSoyadi,
            string? telefon,
            string? eposta,
            string? adres,
            string? notlar)
        {
            using var con = Open();

            // The conflict branch leaves OlusturmaTarihi out, so the creation time set by the
            // first insert survives, while GuncellemeTarihi takes the new timestamp on each save.
            const string sql = """
            INSERT INTO IsletmeBilgileri
            (Id, IsletmeAdi, YetkiliAdSoyadi, Telefon, Eposta, Adres, Notlar, OlusturmaTarihi, GuncellemeTarihi)
            VALUES
            (1, @IsletmeAdi, @YetkiliAdSoyadi, @Telefon, @Eposta, @Adres, @Notlar, @Now, @Now)
            ON CONFLICT(Id) DO UPDATE SET
                IsletmeAdi = excluded.IsletmeAdi,
                YetkiliAdSoyadi = excluded.YetkiliAdSoyadi,
                Telefon = excluded.Telefon,
                Eposta = excluded.Eposta,
                Adres = excluded.Adres,
                Notlar = excluded.Notlar,
                GuncellemeTarihi = excluded.GuncellemeTarihi;
            """;

            // Round-trip "O" format gives an ISO 8601 UTC string, and the same value fills both
            // timestamp parameters.
            var now = DateTime.UtcNow.ToString("O");

            await con.ExecuteAsync(sql, new
            {
                IsletmeAdi = isletmeAdi.Trim(),
                YetkiliAdSoyadi = Normalize(yetkiliAdSoyadi),
                Telefon = Normalize(telefon),
                Eposta = Normalize(eposta),
                Adres = Normalize(adres),
                Notlar = Normalize(notlar),
                Now = now
            });
        }

        private static string? Normalize(string? value)
        {
            // For example, "  abc " becomes "abc", while null, "" or "   " become null, so empty
            // optional inputs are stored as NULL.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
