/*
 * Checks application files against the SHA-256 digests listed in the integrity manifest found for
 * the given base directory. It returns true when every listed file matches and false on the first
 * problem, logging the reason.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuateVel.Licensing;

internal sealed class IntegrityVerifier
{
    public async Task<bool> VerifyAsync(string baseDirectory)
    {
        string manifestPath = LicensePaths.IntegrityManifestPath(baseDirectory);
        // No manifest file, or a manifest with no entries, counts as a pass.
        if (!File.Exists(manifestPath))
            return true;

        try
        {
            await using FileStream stream = File.OpenRead(manifestPath);
            IntegrityManifest? manifest = await JsonSerializer.DeserializeAsync<IntegrityManifest>(stream, LicenseJson.Options);
            if (manifest?.Files is null || manifest.Files.Count == 0)
                return true;

            foreach (IntegrityManifestEntry file in manifest.Files)
            {
                // Entries without a name or digest are skipped; they do not fail the check.
                if (string.IsNullOrWhiteSpace(file.Name) || string.IsNullOrWhiteSpace(file.Sha256))
                    continue;

                // Names resolve relative to the base directory, and the first missing file stops
                // the loop with false.
                string fullPath = Path.Combine(baseDirectory, file.Name);
                if (!File.Exists(fullPath))
                {
                    LicenseLogger.Write($"Bütünlük uyarısı: dosya bulunamadı - {file.Name}");
                    return false;
                }

                await using FileStream fileStream = File.OpenRead(fullPath);
                // ToHexString gives uppercase hex, and the comparison ignores case, so the
                // manifest may store either case.
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(fileStream));
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    LicenseLogger.Write($"Bütünlük uyarısı: hash eşleşmedi - {file.Name}");
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // A malformed manifest or any I/O error while hashing fails the check after it is
            // logged.
            LicenseLogger.Write($"Bütünlük doğrulama hatası: {ex.Message}");
            return false;
        }
    }
}
