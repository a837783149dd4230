/*
 * Checks a pasted recovery response code. It strips line breaks and spaces, base64url-decodes the
 * text to UTF-8 JSON, and reads it into a RecoveryResponsePayload. It then checks the required
 * fields and verifies an RSA SHA-256 PKCS#1 signature over a pipe-joined canonical text of the
 * fields, using an embedded public key. The outcome is a RecoveryResponseVerificationResult that
 * holds the payload on success, or a failure kind on failure. Every failure shows the same user
 * message, so only FailureKind tells the causes apart.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuateVel.App.Services;

public sealed class RecoveryResponseVerifier
{
    /// <summary>
    /// Bad base64 characters or length raise FormatException, bad JSON raises JsonException, and a
    /// bad key or signature data raises CryptographicException. Each is turned into its failure
    /// kind. Other exception types are not caught.
    /// </summary>
    public RecoveryResponseVerificationResult TryDecodeAndVerify(string recoveryResponseCode)
    {
        if (string.IsNullOrWhiteSpace(recoveryResponseCode))
        {
            return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.DecodeFailed, "Kod geçersiz.");
        }

        try
        {
            var compact = NormalizeCompact(recoveryResponseCode);
            var jsonBytes = Base64UrlDecode(compact);
            var json = Encoding.UTF8.GetString(jsonBytes);

            // The JSON literal null deserializes to null, which is why this check is needed.
            var payload = JsonSerializer.Deserialize<RecoveryResponsePayload>(json);
            if (payload is null)
            {
                return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.JsonInvalid, "Kod geçersiz.");
            }

            // This check must come before signing because BuildSigningText calls Trim on the
            // required strings, and a null value there would throw.
            if (!HasRequiredFields(payload))
            {
                return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.MissingField, "Kod geçersiz.");
            }

            if (!VerifySignature(payload))
            {
                return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.SignatureInvalid, "Kod geçersiz.");
            }

            return RecoveryResponseVerificationResult.Success(payload);
        }
        catch (FormatException)
        {
            return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.DecodeFailed, "Kod geçersiz.");
        }
        catch (JsonException)
        {
            return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.JsonInvalid, "Kod geçersiz.");
        }
        catch (CryptographicException)
        {
            return RecoveryResponseVerificationResult.Fail(RecoveryResponseFailureKind.SignatureInvalid, "Kod geçersiz.");
        }
    }

    /// <summary>
    /// The signer must produce exactly this field order, trimming and separator; any change makes
    /// existing codes fail verification. A null LicenseKey or CompanyName becomes an empty segment,
    /// such as "v1|m||". Dates are converted to UTC and written in round-trip "O" form, ending in
    /// Z. A value parsed without an offset has Unspecified kind and is treated as local time by
    /// ToUniversalTime.
    /// </summary>
    public string BuildSigningText(RecoveryResponsePayload payload)
    {
        return string.Join(
            '|',
            payload.Version.Trim(),
            payload.MachineId.Trim(),
            payload.LicenseKey?.Trim() ?? string.Empty,
            payload.CompanyName?.Trim() ?? string.Empty,
            payload.IssuedAtUtc.ToUniversalTime().ToString("O"),
            payload.ExpiresAtUtc.ToUniversalTime().ToString("O"),
            payload.Nonce.Trim(),
            payload.RequestHash.Trim(),
            payload.RecoveryAction.Trim());
    }

    /// <summary>
    /// The Signature field is not part of the signed text. It is base64url text and goes through
    /// the same whitespace stripping and decoding as the outer code. The key XML holds only a
    /// modulus and exponent, so it can verify but cannot sign.
    /// </summary>
    private bool VerifySignature(RecoveryResponsePayload payload)
    {
        var signingText = BuildSigningText(payload);
        using var rsa = RSA.Create();
        rsa.FromXmlString("<RSAKeyValue><Modulus>v8W46EC++tr8Ot9XvwRKx/6yjOur4U44zgWAes1N1732KYiK+4QUeNpFpk7guqGFbBjnhZnP6AgBJLL3WyaDnMGEf9HWteyv7ymNgCPSbshTJtFP9FBqLgyFWH6SwWJIf3cNqZgy5kxS8Ik/BKI3QFXEbARgjVp+WrmKE4s5tr7iX73aHf6JNrwMAKowrtkhFqdmPGHh6xbXgoTHfND4fpzBeUsf8Fqd5mQ4U3nI1MUrtCrReWEUkoKTZ98OEbzKqmpywBTMbSmjkqQMf/COYSOj6menN9uGYRhpASXXk4l4NmOwaQXgjki+mrjZL2tgE9Tktso6BKDQXvRWmYir3Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        var signatureBytes = Base64UrlDecode(NormalizeCompact(payload.Signature));
        return rsa.VerifyData(Encoding.UTF8.GetBytes(signingText), signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// LicenseKey and CompanyName are optional. A DateTime left at its default marks a date
    /// property missing from the JSON. Version only fails if the JSON sets it to null or blank,
    /// because it otherwise defaults to "v1".
    /// </summary>
    private static bool HasRequiredFields(RecoveryResponsePayload payload)
    {
        return !string.IsNullOrWhiteSpace(payload.Version) &&
               !string.IsNullOrWhiteSpace(payload.MachineId) &&
               !string.IsNullOrWhiteSpace(payload.Nonce) &&
               !string.IsNullOrWhiteSpace(payload.RequestHash) &&
               !string.IsNullOrWhiteSpace(payload.RecoveryAction) &&
               !string.IsNullOrWhiteSpace(payload.Signature) &&
               payload.IssuedAtUtc != default &&
               payload.ExpiresAtUtc != default;
    }

    /// <summary>
    /// Only CR, LF and space characters are removed from the interior; Trim removes other leading
    /// or trailing whitespace such as tabs.
    /// </summary>
    private static string NormalizeCompact(string value)
    {
        return value
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// The URL-safe characters are mapped back and padded to a multiple of four. For example, a
    /// length of 22 leaves a remainder of 2, so two '=' are added to reach 24. A remainder of 1 is
    /// padded too, but Convert then throws a FormatException.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        var mod = normalized.Length % 4;
        if (mod > 0)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - mod), '=');
        }

        return Convert.FromBase64String(normalized);
    }
}

public sealed class RecoveryResponsePayload
{
    public string Version { get; set; } = "v1";
    public string MachineId { get; set; } = string.Empty;
    public string? LicenseKey { get; set; }
    public string? CompanyName { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public string Nonce { get; set; } = string.Empty;
    public string RequestHash { get; set; } = string.Empty;
    public string RecoveryAction { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// The constructor is private, so results come only from Success or Fail. Payload is set only when
/// IsSuccess is true, and FailureKind is None only then.
/// </summary>
public sealed class RecoveryResponseVerificationResult
{
    public bool IsSuccess { get; }
    public RecoveryResponseFailureKind FailureKind { get; }
    public string ErrorMessage { get; }
    public RecoveryResponsePayload? Payload { get; }

    private RecoveryResponseVerificationResult(
        bool isSuccess,
        RecoveryResponseFailureKind failureKind,
        string errorMessage,
        RecoveryResponsePayload? payload)
    {
        IsSuccess = isSuccess;
        FailureKind = failureKind;
        ErrorMessage = errorMessage;
        Payload = payload;
    }

    public static RecoveryResponseVerificationResult Success(RecoveryResponsePayload payload)
    {
        return new RecoveryResponseVerificationResult(true, RecoveryResponseFailureKind.None, string.Empty, payload);
    }

    public static RecoveryResponseVerificationResult Fail(RecoveryResponseFailureKind failureKind, string errorMessage)
    {
        return new RecoveryResponseVerificationResult(false, failureKind, errorMessage, null);
    }
}
