/*
 * Sits between the user screens and the user and business-profile repositories, returning a
 * success flag and a message for expected refusals instead of throwing. Creating a user is gated
 * first by the licensed user limit and then by AuthService validation, and only then is the
 * password hashed and stored. Updates load the row, validate the names, the optional password and
 * username uniqueness, and refuse to deactivate or demote the last active Yonetici. A self-service
 * profile edit keeps the stored role and active flag and returns a rebuilt AuthenticatedUser for
 * the caller's session.
 */
using QuateVel.Core.Security;
using QuateVel.Data;

namespace QuateVel.App.Services;

public sealed class UserManagementService
{
    private readonly UsersRepository _usersRepository = new();
    private readonly BusinessProfileRepository _businessProfileRepository = new();
    private readonly AuthService _authService = new();

    public static int GetEffectiveMaxUserCount() => AppLicenseService.GetEffectiveMaxUserCount();

    public Task<IReadOnlyList<UserRow>> GetUsersAsync(string? search = null) => _usersRepository.GetAllAsync(search);

    public Task<long> GetUserCountAsync() => _usersRepository.GetTotalCountAsync();

    public Task<BusinessProfileRow?> GetBusinessProfileAsync() => _businessProfileRepository.GetAsync();

    public async Task<(bool Success, string? Message)> SaveBusinessProfileAsync(
        string? isletmeAdi,
        string? yetkiliAdSoyadi,
        string? telefon,
        string? eposta,
        string? adres,
        string? notlar)
    {
        // A null business name is stored as empty text, the other fields pass through as given,
        // and the call always reports success.
        await _businessProfileRepository.UpsertAsync(isletmeAdi ?? string.Empty, yetkiliAdSoyadi, telefon, eposta, adres, notlar);
        return (true, null);
    }

    public async Task<(bool Success, string? Message)> CreateUserAsync(string? adSoyad, string? kullaniciAdi, string? sifre, string? sifreTekrar, UserRole role)
    {
        // Example: with a limit of 1 and one user already stored, 1 >= 1 refuses the second user
        // before any input is validated.
        if (await _usersRepository.GetTotalCountAsync() >= GetEffectiveMaxUserCount())
        {
            return (false, "Maksimum kullanıcı sayısına ulaşıldı");
        }

        var validationError = await _authService.ValidateNewUserInputsAsync(adSoyad ?? string.Empty, kullaniciAdi ?? string.Empty, sifre ?? string.Empty, sifreTekrar ?? string.Empty);
        if (validationError is not null)
        {
            return (false, validationError);
        }

        // The names are passed as received, and the new account is always created active with the
        // hashed password.
        await _usersRepository.InsertAsync(adSoyad!, kullaniciAdi!, PasswordHasher.Hash(sifre!), role, true);
        return (true, null);
    }

    public async Task<(bool Success, string? Message)> UpdateUserAsync(
        long id,
        long currentUserId,
        string? adSoyad,
        string? kullaniciAdi,
        string? sifre,
        string? sifreTekrar,
        UserRole role,
        bool aktifMi)
    {
        var row = await _usersRepository.GetByIdAsync(id);
        if (row is null)
        {
            return (false, "Kullanıcı bulunamadı.");
        }

        var validationError = await ValidateProfileAsync(id, adSoyad, kullaniciAdi, sifre, sifreTekrar);
        if (validationError is not null)
        {
            return (false, validationError);
        }

        // The guard applies only when the stored row is an active Yonetici and the edit would
        // deactivate it or change its role; if at most one active administrator is counted, that
        // edit is refused.
        if (row.AktifMi == 1 &&
            row.GetRoleOrDefault() == UserRole.Yonetici &&
            (!aktifMi || role != UserRole.Yonetici) &&
            await _usersRepository.GetActiveAdministratorCountAsync() <= 1)
        {
            return (false, "Son aktif yönetici pasif yapılamaz veya rolü değiştirilemez.");
        }

        // An empty password gives a null hash argument rather than a hash of empty text.
        await _usersRepository.UpdateAsync(id, adSoyad!, kullaniciAdi!, role, aktifMi, HashOrNull(sifre));
        return (true, null);
    }

    public async Task<(bool Success, string? Message, AuthenticatedUser? User)> UpdateOwnProfileAsync(
        long id,
        string? adSoyad,
        string? kullaniciAdi,
        string? sifre,
        string? sifreTekrar)
    {
        var row = await _usersRepository.GetByIdAsync(id);
        if (row is null)
        {
            return (false, "Kullanıcı bulunamadı.", null);
        }

        var validationError = await ValidateProfileAsync(id, adSoyad, kullaniciAdi, sifre, sifreTekrar);
        if (validationError is not null)
        {
            return (false, validationError, null);
        }

        // The role comes from GetRoleOrDefault, so a stored role that cannot be read is written
        // back as Muhasebe.
        var role = row.GetRoleOrDefault();
        await _usersRepository.UpdateAsync(id, adSoyad!, kullaniciAdi!, role, row.AktifMi == 1, HashOrNull(sifre));
        // The returned user carries the trimmed names and the row's previous last-login time,
        // parsed by DisplayFormatter.
        return (true, null, new AuthenticatedUser(id, adSoyad!.Trim(), kullaniciAdi!.Trim(), role, DisplayFormatter.ParseDateTime(row.SonGirisTarihi)));
    }

    private async Task<string?> ValidateProfileAsync(long id, string? adSoyad, string? kullaniciAdi, string? sifre, string? sifreTekrar)
    {
        // When both password fields are empty, only the presence of the name and username is
        // checked. Otherwise ValidateBasicInputs checks all four values. Username uniqueness,
        // excluding this id, is checked only when those checks pass.
        var validationError = string.IsNullOrEmpty(sifre) && string.IsNullOrEmpty(sifreTekrar)
            ? string.IsNullOrWhiteSpace(adSoyad) ? "Ad Soyad zorunludur."
            : string.IsNullOrWhiteSpace(kullaniciAdi) ? "Kullanici adi zorunludur."
            : null
            : AuthService.ValidateBasicInputs(adSoyad ?? string.Empty, kullaniciAdi ?? string.Empty, sifre ?? string.Empty, sifreTekrar ?? string.Empty);

        return validationError ?? await _authService.ValidateUniqueUsernameAsync(kullaniciAdi!, id);
    }

    private static string? HashOrNull(string? sifre) => string.IsNullOrEmpty(sifre) ? null : PasswordHasher.Hash(sifre);
}
