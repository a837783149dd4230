/*
 * Holds one stock item row in init-only properties; text fields default to empty, while supplier
 * id, notes and update time may be null.
 */
namespace QuateVel.Data;

public sealed class StockItemRow
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public long? SupplierId { get; init; }
    public long Active { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }
}
