/*
 * Deserialized license file: holder, machine binding, limits, expiry, edition and the Base64 RSA
 * signature.
 */
namespace QuateVel.Licensing;

public sealed class LicenseDocument
{
    public string? LicenseKey { get; set; }
    public string? CustomerName { get; set; }
    public string? CompanyName { get; set; }
    public string? MachineId { get; set; }
    public List<string>? AllowedMachineIds { get; set; }
    /// <summary>
    /// This is true when the JSON omits it. LicenseManager enforces the single MachineId only when
    /// this is false.
    /// </summary>
    public bool EnableLanLease { get; set; } = true;
    public DateTime? ExpireDate { get; set; }
    public DateTime? IssuedAt { get; set; }
    public int MaxUsers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxMachines { get; set; }
    public string? Edition { get; set; }
    public string? Signature { get; set; }
}
