/*
 * Keeps backup settings as a single row with Id 1 in YedeklemeAyarlari and appends entries to
 * YedeklemeLoglari, using Dapper over SQLite with a fresh connection for each call. GetAsync and
 * UpsertAsync read and write that one row. Bools are written as 1 or 0 and come back as the long
 * flags of BackupSettingsRow. Timestamps are UTC text in the fixed-width round-trip format, so
 * sorting them as strings also sorts them by time, and GetRecentLogsAsync relies on this.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// The flag members are long, not bool; UpsertAsync stores 1 for true and 0 for false.
/// </summary>
public sealed class BackupSettingsRow
{
    public long Id { get; init; }
    public string? KlasorYolu { get; init; }
    public long OtomatikYedeklemeAktifMi { get; init; }
    public long AcilistaYedekAl { get; init; }
    public long KapanistaYedekAl { get; init; }
    public int MaksimumYedekSayisi { get; init; }
    public string? SonBasariliYedeklemeTarihi { get; init; }
    public string? SonYedekDosyasi { get; init; }
    public string? SonDurum { get; init; }
    public string? GuncellemeTarihi { get; init; }
}

public sealed class BackupLogRow
{
    public long Id { get; init; }
    public string IslemTuru { get; init; } = string.Empty;
    public string? DosyaYolu { get; init; }
    public string Durum { get; init; } = string.Empty;
    public string? Mesaj { get; init; }
    public long? KullaniciId { get; init; }
    public string? KullaniciAdi { get; init; }
    public string IslemTarihi { get; init; } = string.Empty;
}

public sealed class BackupSettingsRepository
{
    private static SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>
    /// Returns null until UpsertAsync has written the row with Id 1.
    /// </summary>
    public async Task<BackupSettingsRow?> GetAsync()
    {
        await using var con = Open();
        return await con.QuerySingleOrDefaultAsync<BackupSettingsRow>("SELECT * FROM YedeklemeAyarlari WHERE Id = 1;");
    }

    /// <summary>
    /// Every call overwrites all columns, including the last-backup fields. A caller that changes
    /// one setting must pass the current values of the others, for example as read by GetAsync.
    /// </summary>
    public async Task UpsertAsync(
        string? klasorYolu,
        bool otomatikYedeklemeAktifMi,
        bool acilistaYedekAl,
        bool kapanistaYedekAl,
        int maksimumYedekSayisi,
        string? sonBasariliYedeklemeTarihi,
        string? sonYedekDosyasi,
        string? sonDurum)
    {
        await using var con = Open();
        // ON CONFLICT(Id) turns the insert into an update when row 1 already exists, and excluded
        // holds the values from the VALUES clause. SQLite accepts this only if Id has a unique or
        // primary key constraint.
        await con.ExecuteAsync(@"
INSERT INTO YedeklemeAyarlari (Id, KlasorYolu, OtomatikYedeklemeAktifMi, AcilistaYedekAl, KapanistaYedekAl, MaksimumYedekSayisi, SonBasariliYedeklemeTarihi, SonYedekDosyasi, SonDurum, GuncellemeTarihi)
VALUES (1, @KlasorYolu, @Otomatik, @Acilis, @Kapanis, @Maksimum, @SonTarih, @SonDosya, @SonDurum, @Now)
ON CONFLICT(Id) DO UPDATE SET
    KlasorYolu = excluded.KlasorYolu,
    OtomatikYedeklemeAktifMi = excluded.OtomatikYedeklemeAktifMi,
    AcilistaYedekAl = excluded.AcilistaYedekAl,
    KapanistaYedekAl = excluded.KapanistaYedekAl,
    MaksimumYedekSayisi = excluded.MaksimumYedekSayisi,
    SonBasariliYedeklemeTarihi = excluded.SonBasariliYedeklemeTarihi,
    SonYedekDosyasi = excluded.SonYedekDosyasi,
    SonDurum = excluded.SonDurum,
    GuncellemeTarihi = excluded.GuncellemeTarihi;",
            new
            {
                KlasorYolu = klasorYolu,
                Otomatik = otomatikYedeklemeAktifMi ? 1 : 0,
                Acilis = acilistaYedekAl ? 1 : 0,
                Kapanis = kapanistaYedekAl ? 1 : 0,
                Maksimum = maksimumYedekSayisi,
                SonTarih = sonBasariliYedeklemeTarihi,
                SonDosya = sonYedekDosyasi,
                SonDurum = sonDurum,
                Now = DateTime.UtcNow.ToString("O")
            });
    }

    /// <summary>
    /// Returns the newest entries first; Id DESC orders entries that share a timestamp. take goes
    /// to LIMIT, where SQLite treats a negative value as no limit.
    /// </summary>
    public async Task<IReadOnlyList<BackupLogRow>> GetRecentLogsAsync(int take)
    {
        await using var con = Open();
        var rows = await con.QueryAsync<BackupLogRow>(
            "SELECT * FROM YedeklemeLoglari ORDER BY IslemTarihi DESC, Id DESC LIMIT @Take;",
            new { Take = take });
        return rows.ToList();
    }

    /// <summary>
    /// Appends one entry stamped with the current UTC time; the user fields may be null.
    /// </summary>
    public async Task AddLogAsync(string islemTuru, string durum, string? dosyaYolu, string? mesaj, long? kullaniciId, string? kullaniciAdi)
    {
        await using var con = Open();
        await con.ExecuteAsync(@"
INSERT INTO YedeklemeLoglari (IslemTuru, DosyaYolu, Durum, Mesaj, KullaniciId, KullaniciAdi, IslemTarihi)
VALUES (@IslemTuru, @DosyaYolu, @Durum, @Mesaj, @KullaniciId, @KullaniciAdi, @Now);",
            new
            {
                IslemTuru = islemTuru,
                DosyaYolu = dosyaYolu,
                Durum = durum,
                Mesaj = mesaj,
                KullaniciId = kullaniciId,
                KullaniciAdi = kullaniciAdi,
                Now = DateTime.UtcNow.ToString("O")
            });
    }
}
