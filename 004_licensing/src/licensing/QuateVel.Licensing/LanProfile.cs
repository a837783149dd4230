/*
 * Read-only snapshot of local network details: availability, IP address, computer name and
 * fingerprint.
 */
namespace QuateVel.Licensing;

internal sealed class LanProfile
{
    public bool        IsAvailable        { get; init; }
    public string?     IpAddress          { get; init; }
    public string      ComputerName       { get; init; } = string.Empty;
    public string?     NetworkFingerprint { get; init; }
}
