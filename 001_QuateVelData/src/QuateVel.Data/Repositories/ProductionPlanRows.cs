/*
 * Holds read-only row shapes for production plans and their items, with dates kept as text and
 * every property set only at initialization. Plan rows carry item count, total planned quantity
 * and delayed item count next to the plan columns. Item rows work out a delay flag and a waste
 * percentage from their own values each time those properties are read. Both classes map status
 * codes, and item rows also map priority and source codes, to display labels, and any unknown code
 * passes through unchanged.
 */
using System.Globalization;
using QuateVel.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class ProductionPlanRow
{
    public long Id { get; init; }
    public string PlanNo { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string StartDate { get; init; } = string.Empty;
    public string? Season { get; init; }
    public long? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? EndDate { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }
    public int ItemCount { get; init; }
    public double TotalPlannedQuantity { get; init; }
    public int DelayedItemCount { get; init; }

    public string StatusLabel => Status switch
    {
        "Draft" => "Taslak",
        "Active" => "Aktif",
        "Completed" => "Tamamlandı",
        "Cancelled" => "İptal",
        _ => Status
    };
}

public sealed class ProductionPlanItemRow
{
    public long Id { get; init; }
    public long PlanId { get; init; }
    public string PlanNo { get; init; } = string.Empty;
    public string PlanName { get; init; } = string.Empty;
    public string? Season { get; init; }
    public long? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string CropName { get; init; } = string.Empty;
    public string? VarietyName { get; init; }
    public long? AreaId { get; init; }
    public string? AreaName { get; init; }
    public double PlannedQuantity { get; init; }
    public string Unit { get; init; } = string.Empty;
    public string? PlannedSowingDate { get; init; }
    public string? PlannedGerminationDate { get; init; }
    public string? PlannedTransplantDate { get; init; }
    public string? PlannedHarvestDate { get; init; }
    public string? PlannedShipmentDate { get; init; }
    public string SourceType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Priority { get; init; } = string.Empty;
    public double? ActualQuantity { get; init; }
    public double? WasteQuantity { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }

    /// <summary>
    /// Compares against the local machine's current date at each read, so the same row can turn
    /// delayed overnight. Completed and cancelled items are never delayed.
    /// </summary>
    public bool IsDelayed
    {
        get
        {
            if (Status is "Completed" or "Cancelled")
            {
                return false;
            }

            var today = DateTime.Today;
            // An overdue shipment date decides on its own. Otherwise the harvest date is checked,
            // so an item with neither date parseable is not delayed.
            var shipment = ParseDate(PlannedShipmentDate);
            if (shipment.HasValue && shipment.Value.Date < today)
            {
                return true;
            }

            var harvest = ParseDate(PlannedHarvestDate);
            // A shipment date in the future with yesterday's harvest date still gives true,
            // because the harvest check runs after the shipment check fails.
            return harvest.HasValue && harvest.Value.Date < today;
        }
    }

    /// <summary>
    /// Uses only the computed flag and not a stored Delayed status, so a row with Status Delayed
    /// but future dates shows the dash.
    /// </summary>
    public string DelayLabel => IsDelayed ? "Gecikmiş" : "-";

    public string StatusLabel => Status switch
    {
        "Planned" => "Planlandı",
        "InProgress" => "Devam Ediyor",
        "Delayed" => "Gecikmiş",
        "Completed" => "Tamamlandı",
        "Cancelled" => "İptal",
        _ => Status
    };

    public string PriorityLabel => Priority switch
    {
        "Low" => "Düşük",
        "Normal" => "Normal",
        "High" => "Yüksek",
        "Critical" => "Kritik",
        _ => Priority
    };

    public string SourceTypeLabel => SourceType switch
    {
        "Seed" => "Tohum",
        "ReadySeedling" => "Hazır Fide",
        "Cutting" => "Çelik",
        "GraftedSeedling" => "Aşılı Fide",
        _ => SourceType
    };

    public double? WasteRate
    {
        get
        {
            // A zero or negative planned quantity cannot give a meaningful share, and missing
            // waste has nothing to measure, so both return null.
            if (PlannedQuantity <= 0 || WasteQuantity == null)
            {
                return null;
            }

            // Waste as a percentage of the planned quantity, rounded to two decimals: waste 3 of
            // 40 planned gives 7.5.
            return Math.Round(WasteQuantity.Value / PlannedQuantity * 100.0, 2);
        }
    }

    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The Turkish culture is tried first, so it reads day-first text that way. Only text it
        // rejects goes on to invariant parsing. Either way the time part is dropped.
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var dt))
        {
            return dt.Date;
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv))
        {
            return inv.Date;
        }

        return null;
    }
}
