/*
 * Defines read-only row types for production planning: plan events, upcoming tasks, capacity
 * warnings and a summary of counts. Properties are set only at construction through init
 * accessors. Two types map stored English type codes to Turkish display labels, and fall back to
 * the raw code when no case matches.
 */
namespace QuateVel.Data;

/// <summary>
/// Üretim planı olay satırı.
/// </summary>
public sealed class ProductionPlanEventRow
{
    public long Id { get; init; }
    public long PlanItemId { get; init; }
    public string EventType { get; init; } = string.Empty;
    /// <summary>
    /// EventDate and CreatedAtUtc are plain strings, so no date parsing or validation happens here.
    /// </summary>
    public string EventDate { get; init; } = string.Empty;
    public long? RelatedOperationId { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// A code with no case is shown as is, so "Pruning" displays as "Pruning".
    /// </summary>
    public string EventTypeLabel => EventType switch
    {
        "Sowing" => "Ekim",
        "GerminationCheck" => "Çimlenme Kontrolü",
        "Transplanting" => "Şaşırtma",
        "PestControl" => "Pest Kontrolü",
        "Fertilization" => "Gübreleme",
        "Harvest" => "Hasat",
        "Shipment" => "Sevkiyat",
        "Delay" => "Gecikme",
        "Cancellation" => "İptal",
        _ => EventType
    };
}

/// <summary>
/// Yaklaşan üretim planı görevi.
/// </summary>
public sealed class ProductionUpcomingTaskRow
{
    public long PlanItemId { get; init; }
    public string PlanNo { get; init; } = string.Empty;
    public string CropName { get; init; } = string.Empty;
    public string? VarietyName { get; init; }
    public string? AreaName { get; init; }
    public string TaskType { get; init; } = string.Empty;
    public string DueDate { get; init; } = string.Empty;
    public int DaysRemaining { get; init; }
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Task codes differ from event codes ("Transplant" against "Transplanting", "Germination"
    /// against "GerminationCheck"), so one label map cannot be reused for the other.
    /// </summary>
    public string TaskTypeLabel => TaskType switch
    {
        "Sowing" => "Ekim",
        "Germination" => "Çimlenme",
        "Transplant" => "Şaşırtma",
        "Harvest" => "Hasat",
        "Shipment" => "Sevkiyat",
        _ => TaskType
    };
}

/// <summary>
/// Üretim kapasitesi uyarısı.
/// </summary>
public sealed class ProductionCapacityWarningRow
{
    public long PlanItemId { get; init; }
    /// <summary>
    /// Both area fields are nullable, so a warning can exist without an area.
    /// </summary>
    public long? AreaId { get; init; }
    public string? AreaName { get; init; }
    public string WarningType { get; init; } = string.Empty;
    public string WarningMessage { get; init; } = string.Empty;
}

/// <summary>
/// Üretim planlama özet satırı.
/// </summary>
public sealed class ProductionPlanningSummaryRow
{
    public int ActivePlanCount { get; init; }
    public int DelayedItemCount { get; init; }
    public int ShipmentDueThisMonth { get; init; }
    /// <summary>
    /// No range is enforced on this value here.
    /// </summary>
    public double UsedCapacityPercent { get; init; }
    public double PlannedTotalQuantity { get; init; }
}
