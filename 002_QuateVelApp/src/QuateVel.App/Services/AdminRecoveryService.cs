/*
 * Issues admin-password recovery requests and redeems signed recovery responses for the local
 * machine. GenerateRecoveryRequestAsync gathers the machine id, license key, company name, UTC
 * time and a random nonce, hashes them with SHA-256 and packs them as Base64Url JSON into a
 * request code. ResetAdminPasswordWithRecoveryCodeAsync verifies a response code against this
 * machine, the current license, the optional originating request, its expiry and prior use, and it
 * requires exactly one active admin. The new password hash and the usage record are written in one
 * SQLite transaction, so a code is recorded as used only together with a reset.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Licensing;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.App.Services;

public sealed class AdminRecoveryService
{
    /// <summary>
    /// Stamped into each request and used as the first hash input; it is also the default Version
    /// of the encoded payload.
    /// </summary>
    private const string CurrentVersion = "v1";
    private readonly UsersRepository _usersRepository = new();
    private readonly RecoveryResponseVerifier _responseVerifier = new();
    private readonly SessionService _sessionService = new();

    public async Task<AdminRecoveryRequestInfo> GenerateRecoveryRequestAsync()
    {
        var licenseInfo = await ReadLicenseInfoAsync();
        var machineId = MachineIdentityService.GetMachineId();
        var requestTimeUtc = DateTime.UtcNow;
        var nonce = CreateNonce();
        // The hash uses the same timestamp and nonce that are stored on the request, so
        // recomputing it from the request's own fields gives the same value.
        var requestHash = ComputeRequestHash(CurrentVersion, machineId, licenseInfo.LicenseKey, licenseInfo.CompanyName, requestTimeUtc, nonce);

        var request = new AdminRecoveryRequestInfo
        {
            Version = CurrentVersion,
            MachineId = machineId,
            LicenseKey = licenseInfo.LicenseKey,
            CompanyName = licenseInfo.CompanyName,
            RequestTimeUtc = requestTimeUtc,
            Nonce = nonce,
            RequestHash = requestHash,
        };

        // The code is set after construction because EncodeRequest reads the finished request,
        // including RequestHash; RecoveryRequestCode itself is not part of the encoded payload.
        request.RecoveryRequestCode = EncodeRequest(request);

        return request;
    }

    public string ComputeRequestHash(
        string version,
        string machineId,
        string? licenseKey,
        string? companyName,
        DateTime requestTimeUtc,
        string nonce)
    {
        // Fields are trimmed, nulls become empty strings, and the time is converted to UTC and
        // written in round-trip "O" form. For example, "v1", "M1", a null key, "Acme" and nonce
        // "n" give "v1||Acme" with "M1" between the first two bars, then the time and "n". The
        // SHA-256 result is 64 uppercase hex characters, and later comparisons ignore case.
        var raw = string.Join('|', version.Trim(), machineId.Trim(), licenseKey?.Trim() ?? string.Empty, companyName?.Trim() ?? string.Empty, requestTimeUtc.ToUniversalTime().ToString("O"), nonce.Trim());
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A usage counts only when both the trimmed hash and the trimmed nonce match one stored row.
    /// </summary>
    public async Task<bool> IsRecoveryUsedAsync(string requestHash, string nonce)
    {
        using var con = Open();
        return await con.ExecuteScalarAsync<long>(
            "SELECT COUNT(*)\nFROM AdminRecoveryUsages\nWHERE RequestHash = @RequestHash\n  AND Nonce = @Nonce;",
            new { RequestHash = requestHash.Trim(), Nonce = nonce.Trim() }) > 0;
    }

    /// <summary>
    /// Writes one usage row; a blank license key or blank notes are stored as NULL, and the
    /// timestamp is a round-trip UTC string.
    /// </summary>
    public async Task MarkRecoveryUsedAsync(string requestHash, string nonce, string machineId, string? licenseKey, string action, string? notes = null)
    {
        using var con = Open();
        await con.ExecuteAsync(
            "INSERT INTO AdminRecoveryUsages\n(RequestHash, Nonce, MachineId, LicenseKey, UsedAtUtc, Action, Notes)\nVALUES\n(@RequestHash, @Nonce, @MachineId, @LicenseKey, @UsedAtUtc, @Action, @Notes);",
            new
            {
                RequestHash = requestHash.Trim(),
                Nonce = nonce.Trim(),
                MachineId = machineId.Trim(),
                LicenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim(),
                UsedAtUtc = DateTime.UtcNow.ToString("O"),
                Action = action.Trim(),
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            });
    }

    public async Task<bool> CanOpenRecoveryAsync()
    {
        var adminCount = await _usersRepository.GetActiveAdminCountAsync();
        // True when there are zero or one active admins.
        return adminCount <= 1;
    }

    /// <summary>
    /// Passing no originating request skips the request-hash and nonce comparison in the main
    /// overload.
    /// </summary>
    public Task<AdminRecoveryResetResult> ResetAdminPasswordWithRecoveryCodeAsync(string recoveryResponseCode, string newPassword)
        => ResetAdminPasswordWithRecoveryCodeAsync(null, recoveryResponseCode, newPassword);

    public async Task<AdminRecoveryResetResult> ResetAdminPasswordWithRecoveryCodeAsync(AdminRecoveryRequestInfo? request, string recoveryResponseCode, string newPassword)
    {
        // Checks run in a fixed order and each failure returns early with its FailureKind, so
        // nothing is written to the database until every check passes.
        if (!TryValidatePassword(newPassword, out var validationError))
        {
            return AdminRecoveryResetResult.Fail(validationError, RecoveryResponseFailureKind.None);
        }

        var verificationResult = _responseVerifier.TryDecodeAndVerify(recoveryResponseCode);
        if (!verificationResult.IsSuccess || verificationResult.Payload == null)
        {
            return AdminRecoveryResetResult.Fail(verificationResult.ErrorMessage, verificationResult.FailureKind);
        }

        var payload = verificationResult.Payload;

        // Only the password-reset action is accepted, and the ordinal comparison means its casing
        // must match exactly.
        if (!string.Equals(payload.RecoveryAction, "ResetAdminPassword", StringComparison.Ordinal))
        {
            return AdminRecoveryResetResult.Fail("Kod geçersiz.", RecoveryResponseFailureKind.MissingField);
        }

        var currentMachineId = MachineIdentityService.GetMachineId();
        if (!string.Equals(payload.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
        {
            return AdminRecoveryResetResult.Fail("Kod bu bilgisayar için geçerli değil.", RecoveryResponseFailureKind.MachineMismatch);
        }

        var license = await ReadLicenseInfoAsync();
        // A missing local license key fails the reset even when the payload also has no key.
        if (string.IsNullOrWhiteSpace(license.LicenseKey))
        {
            return AdminRecoveryResetResult.Fail("Lisans bilgisi okunamadı.", RecoveryResponseFailureKind.LicenseMismatch);
        }

        if (!string.Equals(payload.LicenseKey?.Trim(), license.LicenseKey.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return AdminRecoveryResetResult.Fail("Kod bu lisans için geçerli değil.", RecoveryResponseFailureKind.LicenseMismatch);
        }

        // When a request is given, the hash must match ignoring case and the nonce must match
        // exactly; the kind is NonceMismatch if the hashes agree and RequestHashMismatch
        // otherwise.
        if (request != null &&
            (!string.Equals(payload.RequestHash, request.RequestHash, StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(payload.Nonce, request.Nonce, StringComparison.Ordinal)))
        {
            var mismatchKind = string.Equals(payload.RequestHash, request.RequestHash, StringComparison.OrdinalIgnoreCase)
                ? RecoveryResponseFailureKind.NonceMismatch
                : RecoveryResponseFailureKind.RequestHashMismatch;
            return AdminRecoveryResetResult.Fail(
                mismatchKind == RecoveryResponseFailureKind.NonceMismatch ? "Kod geçersiz." : "Kod geçersiz.",
                mismatchKind);
        }

        // An expiry equal to the current time already counts as expired.
        if (payload.ExpiresAtUtc.ToUniversalTime() <= DateTime.UtcNow)
        {
            return AdminRecoveryResetResult.Fail("Kodun süresi dolmuş.", RecoveryResponseFailureKind.Expired);
        }

        // Uses the payload's hash and nonce, which is the same pair that
        // ResetPasswordAndMarkUsedAsync records.
        if (await IsRecoveryUsedAsync(payload.RequestHash, payload.Nonce))
        {
            return AdminRecoveryResetResult.Fail("Kod daha önce kullanılmış.", RecoveryResponseFailureKind.AlreadyUsed);
        }

        // The count is read again here, and the reset proceeds only with exactly one active admin.
        var adminCount = await _usersRepository.GetActiveAdminCountAsync();
        if (adminCount <= 0)
        {
            return AdminRecoveryResetResult.Fail("Aktif yönetici bulunamadı.", RecoveryResponseFailureKind.AdminCountInvalid);
        }

        if (adminCount > 1)
        {
            return AdminRecoveryResetResult.Fail("Birden fazla aktif yönetici var; diğer yönetici üzerinden sıfırlama yapılmalıdır.", RecoveryResponseFailureKind.AdminCountInvalid);
        }

        var admin = await _usersRepository.GetSingleActiveAdminAsync();
        if (admin == null)
        {
            return AdminRecoveryResetResult.Fail("Aktif yönetici bulunamadı.", RecoveryResponseFailureKind.AdminCountInvalid);
        }

        var newPasswordHash = QuateVel.Core.Security.PasswordHasher.Hash(newPassword);
        // The notes record the admin's user name alongside the usage row.
        await ResetPasswordAndMarkUsedAsync(
            admin.Id,
            newPasswordHash,
            payload.RequestHash,
            payload.Nonce,
            currentMachineId,
            license.LicenseKey,
            $"Admin recovery password reset for user {admin.KullaniciAdi}");

        // Runs only after the transaction has committed.
        await _sessionService.ClearRememberedUserAsync();

        return AdminRecoveryResetResult.Success("Yönetici şifresi başarıyla sıfırlandı. Yeni şifreyle giriş yapabilirsiniz.");
    }

    private static string EncodeRequest(AdminRecoveryRequestInfo request)
    {
        // Copies every request field except RecoveryRequestCode, then serializes the result to
        // UTF-8 JSON and Base64Url-encodes it.
        var payloadBody = new AdminRecoveryRequestPayload
        {
            Version = request.Version,
            MachineId = request.MachineId,
            LicenseKey = request.LicenseKey,
            CompanyName = request.CompanyName,
            RequestTimeUtc = request.RequestTimeUtc,
            Nonce = request.Nonce,
            RequestHash = request.RequestHash,
        };

        var json = JsonSerializer.Serialize(payloadBody);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        return Base64UrlEncode(bytes);
    }

    private static string CreateNonce()
    {
        // 18 random bytes encode to exactly 24 Base64 characters, and because 18 is divisible by 3
        // there is no padding to strip.
        Span<byte> bytes = stackalloc byte[18];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes.ToArray());
    }

    private static bool TryValidatePassword(string password, out string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            errorMessage = "Yeni şifre boş olamaz.";
            return false;
        }

        // Requires at least 8 characters with at least one ASCII letter and one digit; "abcdefg1"
        // passes, while "abcdefgh" fails for lack of a digit.
        if (password.Length < 8 ||
            !System.Text.RegularExpressions.Regex.IsMatch(password, "[A-Za-z]") ||
            !System.Text.RegularExpressions.Regex.IsMatch(password, "[0-9]"))
        {
            errorMessage = "Yeni şifre en az 8 karakter olmalı, en az 1 harf ve 1 rakam içermelidir.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private async Task ResetPasswordAndMarkUsedAsync(
        long userId,
        string passwordHash,
        string requestHash,
        string nonce,
        string machineId,
        string? licenseKey,
        string? notes)
    {
        using var con = Open();
        // The password update and the usage insert share this transaction, so if either statement
        // throws before Commit, disposal rolls both back.
        using var tx = con.BeginTransaction();

        // One timestamp is shared by the user's update time and the usage row.
        var now = DateTime.UtcNow.ToString("O");

        await con.ExecuteAsync(
            "UPDATE Kullanicilar\nSET SifreHash = @SifreHash,\n    GuncellemeTarihi = @Now\nWHERE Id = @Id;",
            new { Id = userId, SifreHash = passwordHash, Now = now },
            tx);

        await con.ExecuteAsync(
            "INSERT INTO AdminRecoveryUsages\n(RequestHash, Nonce, MachineId, LicenseKey, UsedAtUtc, Action, Notes)\nVALUES\n(@RequestHash, @Nonce, @MachineId, @LicenseKey, @UsedAtUtc, @Action, @Notes);",
            new
            {
                RequestHash = requestHash.Trim(),
                Nonce = nonce.Trim(),
                MachineId = machineId.Trim(),
                LicenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim(),
                UsedAtUtc = now,
                Action = "ResetAdminPassword",
                Notes = notes,
            },
            tx);

        tx.Commit();
    }

    /// <summary>
    /// Looks for license data in three places: the in-memory license, then the same after a
    /// refresh, then license.json under local application data. Any failure or missing file yields
    /// a pair of nulls, and a blank company name falls back to the customer name.
    /// </summary>
    private static async Task<AdminRecoveryLicenseInfo> ReadLicenseInfoAsync()
    {
        var runtimeLicense = AppLicenseService.Current;
        // One non-blank field is enough here, so the returned LicenseKey can still be null.
        if (!string.IsNullOrWhiteSpace(runtimeLicense.LicenseKey) || !string.IsNullOrWhiteSpace(runtimeLicense.CompanyName))
        {
            return new AdminRecoveryLicenseInfo(
                runtimeLicense.LicenseKey,
                string.IsNullOrWhiteSpace(runtimeLicense.CompanyName) ? runtimeLicense.CustomerName : runtimeLicense.CompanyName);
        }

        try
        {
            await AppLicenseService.RefreshAsync(false);
            runtimeLicense = AppLicenseService.Current;
            if (!string.IsNullOrWhiteSpace(runtimeLicense.LicenseKey) || !string.IsNullOrWhiteSpace(runtimeLicense.CompanyName))
            {
                return new AdminRecoveryLicenseInfo(
                    runtimeLicense.LicenseKey,
                    string.IsNullOrWhiteSpace(runtimeLicense.CompanyName) ? runtimeLicense.CustomerName : runtimeLicense.CompanyName);
            }
        }
        catch
        {
        }

        var docPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUATEVEL", "license.json");
        if (!File.Exists(docPath))
        {
            return new AdminRecoveryLicenseInfo(null, null);
        }

        try
        {
            var json = await File.ReadAllTextAsync(docPath);
            var doc = JsonSerializer.Deserialize<LicenseDocument>(json);
            return new AdminRecoveryLicenseInfo(
                doc?.LicenseKey,
                string.IsNullOrWhiteSpace(doc?.CompanyName) ? doc?.CustomerName : doc.CompanyName);
        }
        catch
        {
            return new AdminRecoveryLicenseInfo(null, null);
        }
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Base64Url form: trailing '=' padding removed, '+' becomes '-', '/' becomes '_'.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static SqliteConnection Open()
    {
        // Returns an already opened connection, and the caller is responsible for disposing it.
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    private sealed record AdminRecoveryLicenseInfo(string? LicenseKey, string? CompanyName);

    /// <summary>
    /// Defines the JSON shape of the request code, with property names used as JSON keys.
    /// </summary>
    private sealed class AdminRecoveryRequestPayload
    {
        public string Version { get; init; } = CurrentVersion;

        public string MachineId { get; init; } = string.Empty;

        public string? LicenseKey { get; init; }

        public string? CompanyName { get; init; }

        public DateTime RequestTimeUtc { get; init; }

        public string Nonce { get; init; } = string.Empty;

        public string RequestHash { get; init; } = string.Empty;
    }
}

/// <summary>
/// Returned to the caller of GenerateRecoveryRequestAsync; it can be passed back to the reset
/// method so the response is tied to this request.
/// </summary>
public sealed class AdminRecoveryRequestInfo
{
    public string Version { get; set; } = "v1";

    public string MachineId { get; set; } = string.Empty;

    public string? LicenseKey { get; set; }

    public string? CompanyName { get; set; }

    public DateTime RequestTimeUtc { get; set; }

    public string Nonce { get; set; } = string.Empty;

    public string RequestHash { get; set; } = string.Empty;

    public string RecoveryRequestCode { get; set; } = string.Empty;
}

/// <summary>
/// Created only through Success or Fail; Success always carries FailureKind.None.
/// </summary>
public sealed class AdminRecoveryResetResult
{
    public bool IsSuccess { get; }

    public string Message { get; }

    public RecoveryResponseFailureKind FailureKind { get; }

    private AdminRecoveryResetResult(bool isSuccess, string message, RecoveryResponseFailureKind failureKind)
    {
        IsSuccess = isSuccess;
        Message = message;
        FailureKind = failureKind;
    }

    public static AdminRecoveryResetResult Success(string message) => new(true, message, RecoveryResponseFailureKind.None);

    public static AdminRecoveryResetResult Fail(string message, RecoveryResponseFailureKind failureKind) => new(false, message, failureKind);
}
