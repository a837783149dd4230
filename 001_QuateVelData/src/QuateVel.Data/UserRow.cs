using QuateVel.Core.Security;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class UserRow
{
    public long Id { get; init; }
    public string AdSoyad { get; init; } = string.Empty;
    public string KullaniciAdi { get; init; } = string.Empty;
    public string SifreHash { get; init; } = string.Empty;

    /// <summary>
    /// DB'den gelen ham rol metni (Kullanicilar.Rol, TEXT). Yorumlanan tipe <see cref="GetRoleOrDefault"/> kullanilir.
    /// </summary>
    public string Rol { get; init; } = string.Empty;

    /// <summary>
    /// Declared long to match the 64-bit values SQLite gives for INTEGER columns. It is not turned
    /// into a bool here.
    /// </summary>
    public long AktifMi { get; init; }
    /// <summary>
    /// Dates stay as stored text. OlusturmaTarihi defaults to empty, and the other two date fields
    /// may be null.
    /// </summary>
    public string OlusturmaTarihi { get; init; } = string.Empty;
    public string? SonGirisTarihi { get; init; }
    public string? GuncellemeTarihi { get; init; }

    /// <summary>
    /// Gecersiz/eski UPPER metin veya bos deger icin <see cref="UserRole.Muhasebe"/> (yalnizca okunan satir; DB UPDATE yok).
    /// </summary>
    public UserRole GetRoleOrDefault() =>
        UserRoleExtensions.TryParseStored(Rol, out var role) ? role : UserRole.Muhasebe;
}
