/*
 * Shared JSON settings for license, demo and manifest files. SignDemoState also uses them, so
 * changing them breaks stored demo signatures.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateVel.Licensing;

internal static class LicenseJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
