/*
 * Handles sign-in, creation of the first administrator, input checks for new users, and restoring
 * a remembered login. Sign-in and session restore both load a user row through the repository and
 * turn it into an AuthenticatedUser, and both reject inactive accounts. A remembered session is
 * kept only while its stored id still maps to an active user with exactly the same username;
 * otherwise the stored session is cleared. The first administrator can be created only while the
 * user table is empty.
 */
using QuateVel.Core.Security;
using QuateVel.Data;

namespace QuateVel.App.Services;

public sealed record AuthenticatedUser(
    long Id,
    string AdSoyad,
    string KullaniciAdi,
    UserRole Rol,
    DateTime? SonGirisTarihi);

public sealed class AuthService
{
    /// <summary>
    /// Each AuthService builds its own repository and session service instances rather than
    /// receiving them.
    /// </summary>
    private readonly UsersRepository _usersRepository = new();
    private readonly SessionService _sessionService = new();

    public async Task<bool> HasAnyUserAsync()
    {
        return await _usersRepository.GetTotalCountAsync() > 0;
    }

    public async Task<(bool Success, string Message, AuthenticatedUser? User)> SignInAsync(string kullaniciAdi, string sifre)
    {
        // Blank credentials are rejected before any database lookup.
        if (string.IsNullOrWhiteSpace(kullaniciAdi) || string.IsNullOrWhiteSpace(sifre))
        {
            return (false, "Giris bilgileri eksik.", null);
        }

        var row = await _usersRepository.GetByUsernameAsync(kullaniciAdi);
        // The null check runs first, so row members are never read for an unknown username.
        // Unknown, inactive and wrong-password cases all return the same message.
        if (row is null || row.AktifMi == 0 || !PasswordHasher.Verify(sifre, row.SifreHash))
        {
            return (false, "Giris bilgileri hatali veya kullanici pasif.", null);
        }

        // The returned user is built from the row read before this update, so its SonGirisTarihi
        // holds the previous login time, not this one.
        await _usersRepository.UpdateLastLoginAsync(row.Id);

        return (true, null, ToAuthenticatedUser(row));
    }

    public async Task<(bool Success, string Message, AuthenticatedUser? User)> CreateInitialAdministratorAsync(
        string adSoyad,
        string kullaniciAdi,
        string sifre,
        string sifreTekrar)
    {
        var validationError = ValidateBasicInputs(adSoyad, kullaniciAdi, sifre, sifreTekrar);
        if (validationError is not null)
        {
            return (false, validationError, null);
        }

        // The emptiness check runs after input validation, so an invalid form on a populated
        // system reports the validation error rather than this one.
        var totalCount = await _usersRepository.GetTotalCountAsync();
        if (totalCount > 0)
        {
            return (false, "Ilk kullanici yalnizca bos sistemde olusturulabilir.", null);
        }

        var passwordHash = PasswordHasher.Hash(sifre);
        // The account created here is always a Yonetici and always active.
        var id = await _usersRepository.InsertAsync(adSoyad, kullaniciAdi, passwordHash, UserRole.Yonetici, true);
        await _usersRepository.UpdateLastLoginAsync(id);

        // The result is built from the trimmed inputs and the current UTC time rather than re-read
        // from the database.
        return (true, null, new AuthenticatedUser(id, adSoyad.Trim(), kullaniciAdi.Trim(), UserRole.Yonetici, DateTime.UtcNow));
    }

    /// <summary>
    /// Returns an error message when the username is taken and null when it is free. excludingId is
    /// passed straight to the repository check.
    /// </summary>
    private async Task<string?> EnsureUniqueUsernameAsync(string kullaniciAdi, long? excludingId = null)
    {
        var exists = await _usersRepository.UsernameExistsAsync(kullaniciAdi, excludingId);
        return exists ? "Bu kullanici adi zaten kullaniliyor." : null;
    }

    public async Task<string?> ValidateUniqueUsernameAsync(string kullaniciAdi, long? excludingId = null)
    {
        return await EnsureUniqueUsernameAsync(kullaniciAdi, excludingId);
    }

    private async Task<string?> ValidateCreateInputsAsync(string adSoyad, string kullaniciAdi, string sifre, string sifreTekrar)
    {
        var validationError = ValidateBasicInputs(adSoyad, kullaniciAdi, sifre, sifreTekrar);
        if (validationError is not null)
        {
            return validationError;
        }

        return await EnsureUniqueUsernameAsync(kullaniciAdi);
    }

    public async Task<string?> ValidateNewUserInputsAsync(string adSoyad, string kullaniciAdi, string sifre, string sifreTekrar)
    {
        return await ValidateCreateInputsAsync(adSoyad, kullaniciAdi, sifre, sifreTekrar);
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure wins. For example, a name and username
    /// with password "12345" fail the length check because 5 &lt; 6. The repeat must match
    /// ordinally, so "Abc123" and "abc123" do not match.
    /// </summary>
    public static string? ValidateBasicInputs(string adSoyad, string kullaniciAdi, string sifre, string sifreTekrar)
    {
        if (string.IsNullOrWhiteSpace(adSoyad))
        {
            return "Ad Soyad zorunludur.";
        }

        if (string.IsNullOrWhiteSpace(kullaniciAdi))
        {
            return "Kullanici adi zorunludur.";
        }

        if (string.IsNullOrWhiteSpace(sifre))
        {
            return "Şifre zorunludur.";
        }

        if (sifre.Length < 6)
        {
            return "Şifre en az 6 karakter olmalıdır.";
        }

        if (!string.Equals(sifre, sifreTekrar, StringComparison.Ordinal))
        {
            return "Şifreler eşleşmiyor.";
        }

        return null;
    }

    public async Task<AuthenticatedUser?> TryRestoreRememberedSessionAsync()
    {
        var session = await _sessionService.GetRememberedSessionAsync();
        if (session is null)
        {
            return null;
        }

        // A non-positive id is treated as no remembered user and is not cleared.
        if (session.RememberedUserId <= 0)
        {
            return null;
        }

        var row = await _usersRepository.GetByIdAsync(session.RememberedUserId);
        if (row is null || row.AktifMi == 0)
        {
            await _sessionService.ClearRememberedUserAsync();
            return null;
        }

        // The comparison is ordinal, so renaming the user or changing its letter case since it was
        // remembered drops the session.
        if (!string.Equals(row.KullaniciAdi, session.Username, StringComparison.Ordinal))
        {
            await _sessionService.ClearRememberedUserAsync();
            return null;
        }

        return ToAuthenticatedUser(row);
    }

    public Task SetRememberedSessionAsync(AuthenticatedUser user, bool rememberMe)
    {
        // Passing false erases any earlier remembered user instead of leaving it in place.
        if (!rememberMe)
        {
            return _sessionService.ClearRememberedUserAsync();
        }

        return _sessionService.SetRememberedUserAsync(user);
    }

    public Task ClearRememberedSessionAsync()
    {
        return _sessionService.ClearRememberedUserAsync();
    }

    private static AuthenticatedUser ToAuthenticatedUser(UserRow row)
    {
        return new AuthenticatedUser(
            row.Id,
            row.AdSoyad,
            row.KullaniciAdi,
            row.GetRoleOrDefault(),
            DisplayFormatter.ParseDateTime(row.SonGirisTarihi));
    }
}
