/*
 * Verifies license signatures against embedded RSA public keys, and computes and checks the hash
 * signature of the demo state. A license passes when its Base64 signature verifies against any
 * listed key over any of three payload layouts from LicensePayloadSerializer. Verification uses
 * SHA-256 with PKCS#1 v1.5 padding. Demo state is signed by hashing a pepper joined to a JSON
 * snapshot of its fields, so one routine serves both signing and checking.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuateVel.Licensing;

internal static class LicenseCryptoService
{
    /// <summary>
    /// Each pair holds a Base64 modulus and exponent; the keys are tried in order, and the first
    /// that verifies wins.
    /// </summary>
    private static readonly (string Modulus, string Exponent)[] PublicKeys =
        [
            (
                "xyB8+Xctw/XHniABVHvKQe1Gd+VLhsmwR4GjrgQe94BB3G3fYrpWTOsS6sYuNgGLDHhfTBEjFrnlPFpCF5hRNqOWpymHsYAYJo6N8CLMkQx00uQW5NErFe4u4tk+v4iqXFcNEKkdeSD8778fP5EMCrNbEhED1DsJoro/bJXBJYsA/7Z4S6ygXZ8jSwRJkPHg+NmNX9Lw6CfT5UmN/s8hk79Qgp5WuowZJ+BGe5lpM3NnOcm15vnhkUUP5Yry9PS/adiUxaM+dTANjTybkkv5ahUQRdi5bku4Vei5sHV4NpaHrDBALNjpXf/Al13jZJWm6CC/X4bO2FhcdbzaE177UQ==",
                "AQAB"),
            (
                "nGwr1cEL76/2yOPVR70pE9XNpSp6PR1W1jo4GOq3YeldRF3vSwPyGmLLBc0ol6bHXsmwe7+4F524WViEQ1bDmOkUzGFSYESRD/BhSQfoQtOyibpogX88qUe6cF0jUT+oAOTjmTYoWheQninRXVTHLTVELQSXknkGt0FfN05iNh3AmgVw5MkuN5QyPwgGwM00H+tHCHIXY+DP/tbJZ/C72PaDFosH2W89KVs7M/d1tcbbpaBqXR998gRF7WC3GhahxadfYmLfUvJJoh7UgU4qaTpKbaCDVCUdpS7n392jZyHGnrDEO5pxLf0svkqfMmruxKdp0/Dkfzr1DVL6Buv42Q==",
                "AQAB")
        ];
    private const string DemoPepper = "DEMO_STATE_PEPPER_PLACEHOLDER";

    public static bool VerifyLicenseSignature(LicenseDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.Signature))
            return false;

        try
        {
            byte[] sig = Convert.FromBase64String(document.Signature);
            foreach ((string modulusBase64, string exponentBase64) in PublicKeys)
            {
                using RSA rsa = RSA.Create();
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(modulusBase64),
                    Exponent = Convert.FromBase64String(exponentBase64)
                });

                // Enhanced, current and legacy payloads are tried in that order, stopping at the
                // first match, so a file signed over any of these layouts verifies.
                bool valid = VerifyPayloadSignature(rsa, LicensePayloadSerializer.BuildEnhancedPayload(document), sig)
                    || VerifyPayloadSignature(rsa, LicensePayloadSerializer.BuildCurrentPayload(document), sig)
                    || VerifyPayloadSignature(rsa, LicensePayloadSerializer.BuildLegacyPayload(document), sig);

                if (valid)
                    return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // Bad Base64 or a failed key import ends up here and counts as not verified.
            LicenseLogger.Write($"Lisans imza doğrulaması başarısız: {ex.Message}");
            return false;
        }
    }

    public static string SignDemoState(DemoState state)
    {
        // Only FirstRunUtc, LastSeenUtc and MachineId are serialized, so the stored Signature
        // never feeds its own hash. Changing any of the three, or the shared JSON options, changes
        // the result.
        string json = JsonSerializer.Serialize(
            new
            {
                state.FirstRunUtc,
                state.LastSeenUtc,
                state.MachineId
            },
            LicenseJson.Options);

        return MachineIdentityService.ComputeSha256($"{DemoPepper}|{json}");
    }

    /// <summary>
    /// Recomputes the signature from the current field values, so it must run before any of those
    /// fields is changed in memory.
    /// </summary>
    public static bool VerifyDemoState(DemoState state)
        => string.Equals(state.Signature, SignDemoState(state), StringComparison.OrdinalIgnoreCase);

    private static bool VerifyPayloadSignature(RSA rsa, string payload, byte[] signatureBytes)
    {
        byte[] data = Encoding.UTF8.GetBytes(payload);
        return rsa.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
