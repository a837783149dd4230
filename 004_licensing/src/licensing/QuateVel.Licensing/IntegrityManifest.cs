/*
 * JSON shape of the integrity manifest: a generation time, plus file names paired with their
 * expected SHA-256 hex digests.
 */
namespace QuateVel.Licensing;

public sealed class IntegrityManifest
{
    public DateTime GeneratedAtUtc { get; set; }
    public List<IntegrityManifestEntry> Files { get; set; } = [];
}

public sealed class IntegrityManifestEntry
{
    public string? Name { get; set; }
    public string? Sha256 { get; set; }
}
