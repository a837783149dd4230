/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 and a random 16-byte salt into a dot-joined string of
 * version tag, iteration count, Base64 salt and Base64 hash. Verify splits that string, derives
 * again with the stored salt and count, and compares in fixed time. Verify returns false on
 * malformed input instead of throwing, while Hash throws on a blank password.
 */
using System.Security.Cryptography;

namespace QuateVel.Core.Security;

public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int IterationCount = 100000;
    private const string VersionPrefix = "v1";

    public static string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, IterationCount, HashAlgorithmName.SHA256, HashSize);

        // Base64 never contains '.', so Verify's split recovers exactly four segments, e.g.
        // "v1.100000.<salt>.<hash>".
        return string.Join('.',
            VersionPrefix,
            IterationCount.ToString(),
            Convert.ToBase64String(salt),
            Convert.ToBase64String(hash));
    }

    public static bool Verify(string password, string hashedPassword)
    {
        if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(hashedPassword))
        {
            return false;
        }

        var segments = hashedPassword.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 4 || !string.Equals(segments[0], VersionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (!int.TryParse(segments[1], out var iterations) || iterations <= 0)
        {
            return false;
        }

        try
        {
            var salt = Convert.FromBase64String(segments[2]);
            var expectedHash = Convert.FromBase64String(segments[3]);
            // Uses the stored iteration count and hash length rather than the constants, so older
            // counts still verify.
            var actualHash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expectedHash.Length);

            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
        }
        catch
        {
            // Reached when FromBase64String rejects a segment.
            return false;
        }
    }
}
