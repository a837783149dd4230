/*
 * Data shapes for the backup feature: folder and schedule settings, one backup file entry, one log
 * entry and an operation result. All properties are init-only, so each object is fully set when it
 * is created.
 */
namespace QuateVel.App.Services;

public sealed class BackupSettingsModel
{
    public string? KlasorYolu { get; init; }
    public bool OtomatikYedeklemeAktifMi { get; init; }
    public bool AcilistaYedekAl { get; init; }
    public bool KapanistaYedekAl { get; init; }
    public int MaksimumYedekSayisi { get; init; }
    public DateTime? SonBasariliYedeklemeTarihi { get; init; }
    public string? SonYedekDosyasi { get; init; }
    public string? YedekKlasoruYolu { get; init; }
    /// <summary>
    /// This status text is used until a value is supplied.
    /// </summary>
    public string SonDurum { get; init; } = "Klasör Seçilmedi";
}

public sealed class BackupFileItem
{
    public string DosyaAdi { get; init; } = string.Empty;
    public string DosyaYolu { get; init; } = string.Empty;
    public DateTime OlusturmaTarihi { get; init; }
    /// <summary>
    /// A display string is kept next to the raw creation date, and another next to the raw byte
    /// size.
    /// </summary>
    public string OlusturmaGorunumu { get; init; } = string.Empty;
    public long BoyutBayt { get; init; }
    public string BoyutGorunumu { get; init; } = string.Empty;
}

public sealed class BackupLogItem
{
    /// <summary>
    /// Unlike the other string properties, DosyaAdi and KullaniciAdi have no default and stay null
    /// unless they are set.
    /// </summary>
    public string DosyaAdi { get; init; }
    public string KullaniciAdi { get; init; }
    public string IslemTuru { get; init; } = string.Empty;
    public string Durum { get; init; } = string.Empty;
    public string IslemTarihiGorunumu { get; init; } = string.Empty;
}

public sealed class BackupOperationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? FilePath { get; init; }
}
