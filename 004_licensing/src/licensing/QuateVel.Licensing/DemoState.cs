/*
 * Persisted demo trial record, signed over its two times and its machine id.
 */
namespace QuateVel.Licensing;

public sealed class DemoState
{
    public DateTime FirstRunUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public string? MachineId { get; set; }
    public string? Signature { get; set; }
}
