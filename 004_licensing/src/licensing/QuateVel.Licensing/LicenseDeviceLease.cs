/*
 * Data shapes for per-device license use. One is an internal lease linking a machine and computer
 * name to a license key, with optional admin host details, a network fingerprint, and grant and
 * validation times. The other is a public device record with registration and last-seen times.
 */
namespace QuateVel.Licensing;

internal sealed class LicenseDeviceLease
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public string? AdminMachineId { get; set; }
    public string? AdminComputerName { get; set; }
    public string? AdminEndpoint { get; set; }
    public string? NetworkFingerprint { get; set; }
    public DateTime GrantedAtUtc { get; set; }
    public DateTime LastValidatedUtc { get; set; }
}

public sealed class LicenseDeviceRecord
{
    public string MachineId { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public string NetworkFingerprint { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime RegisteredAtUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}
