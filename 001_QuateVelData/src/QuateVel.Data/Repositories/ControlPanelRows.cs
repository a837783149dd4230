/*
 * Holds the shapes that control-panel dashboard data is returned in: summary counts, plan
 * progress, recent events, upcoming tasks, expiring and low-stock lots, backup status, and cost
 * and sales totals. Each class is a sealed set of init-only properties with no logic of its own,
 * so values can be set only while the object is being created, for example by Dapper mapping query
 * columns by name. Non-nullable strings start as empty text, or as a fixed default in two cases,
 * so a property that is never assigned is not null.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data
{
    /// <summary>
    /// Each count arrives already computed; nothing here derives or checks these numbers.
    /// </summary>
    public sealed class ControlPanelSummaryRow
    {
        public int ActivePlanCount { get; init; }
        public int DelayedPlanItemCount { get; init; }
        public int UpcomingTaskCount { get; init; }
        public int DelayedProductionEventCount { get; init; }
        public int CriticalStockCount { get; init; }
    }

    /// <summary>
    /// The rate is carried as its own value rather than computed from the two quantities, so the
    /// three can disagree if the producer sets them inconsistently.
    /// </summary>
    public sealed class ControlPanelPlanProgressRow
    {
        public double PlannedQuantity { get; init; }
        public double ActualQuantity { get; init; }
        public double CompletionRatePercent { get; init; }
    }

    public sealed class ControlPanelRecentEventRow
    {
        public long Id { get; init; }
        public string PartiNo { get; init; } = string.Empty;
        public string EventTypeLabel { get; init; } = string.Empty;
        /// <summary>
        /// Dates and times are held as text rather than DateTime, so any sorting or comparison
        /// depends on the format they were stored in.
        /// </summary>
        public string DateText { get; init; } = string.Empty;
        public string? TimeText { get; init; }
        public string Status { get; init; } = string.Empty;
        public string? ResponsiblePerson { get; init; }
    }

    public sealed class ControlPanelUpcomingTaskRow
    {
        public long PlanItemId { get; init; }
        public string PlanNo { get; init; } = string.Empty;
        public string TaskTypeLabel { get; init; } = string.Empty;
        public string CropLabel { get; init; } = string.Empty;
        public string? DueDateText { get; init; }
        /// <summary>
        /// DaysRemaining is a plain int with no range enforced here, so its sign and meaning come
        /// entirely from whoever fills it.
        /// </summary>
        public int DaysRemaining { get; init; }
    }

    public sealed class ControlPanelExpiringLotRow
    {
        public long StockLotId { get; init; }
        public string ItemName { get; init; } = string.Empty;
        public string? LotNo { get; init; }
        public string? DepotName { get; init; }
        /// <summary>
        /// The expiry date is optional text, so a lot without an expiry date still yields a row,
        /// with this property left null.
        /// </summary>
        public string? ExpireDateText { get; init; }
        public int DaysRemaining { get; init; }
    }

    public sealed class ControlPanelBackupStatusRow
    {
        public string? LastBackupDateText { get; init; }
        public string? LastFileName { get; init; }
        /// <summary>
        /// When no value is given, the status text defaults to a fixed Turkish message instead of
        /// an empty string, so a missing backup record still shows a readable status.
        /// </summary>
        public string StatusText { get; init; } = "Yedekleme bilgisi bulunamadı.";
    }

    public sealed class ControlPanelCostByTypeRow
    {
        /// <summary>
        /// Costs are grouped by the event type held as text, so each distinct type string forms its
        /// own group.
        /// </summary>
        public string EventType { get; init; } = string.Empty;
        public double TotalCost { get; init; }
    }

    public sealed class ControlPanelCostComparisonRow
    {
        public string CurrentPeriodLabel { get; init; } = string.Empty;
        public string PreviousPeriodLabel { get; init; } = string.Empty;
        /// <summary>
        /// The current and previous totals are paired with their period labels, so a view can show
        /// the two periods side by side without formatting the dates itself.
        /// </summary>
        public double CurrentTotalCost { get; init; }
        public double PreviousTotalCost { get; init; }
    }

    public sealed class ControlPanelSalesPeriodSummaryRow
    {
        /// <summary>
        /// Currency defaults to TRY, so the totals below are read as TRY unless a different
        /// currency is assigned.
        /// </summary>
        public string Currency { get; init; } = "TRY";

        public string CurrentMonthLabel { get; init; } = string.Empty;
        public string PreviousMonthLabel { get; init; } = string.Empty;
        public string CurrentYearLabel { get; init; } = string.Empty;
        public string PreviousYearSamePeriodLabel { get; init; } = string.Empty;

        public double CurrentMonthTotal { get; init; }
        public double PreviousMonthTotal { get; init; }
        public double CurrentYearTotal { get; init; }
        /// <summary>
        /// Each total has a matching label property above, and the pairs are assigned
        /// independently, so a label and its figure are not checked against each other.
        /// </summary>
        public double PreviousYearSamePeriodTotal { get; init; }
    }

    public sealed class ControlPanelStockWarningRow
    {
        public long StockLotId { get; init; }
        public string ItemName { get; init; } = string.Empty;
        public string? LotNo { get; init; }
        public string? DepotName { get; init; }
        /// <summary>
        /// Quantity is a double and Unit is free text, so quantities given in different units can
        /// be compared only by the consumer.
        /// </summary>
        public double Quantity { get; init; }
        public string Unit { get; init; } = string.Empty;
    }

    public sealed class ControlPanelSaleRow
    {
        public long Id { get; init; }
        public string SaleNo { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string DateText { get; init; } = string.Empty;
        public string? ShipmentDateText { get; init; }
        /// <summary>
        /// Amount and currency travel together because sale totals may be in different currencies
        /// and cannot be summed as plain numbers.
        /// </summary>
        public double TotalAmount { get; init; }
        public string Currency { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
    }

    public sealed class ControlPanelWarningRow
    {
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string? DueDateText { get; init; }
    }

    public sealed class ControlPanelSalesByCustomerRow
    {
        public string CustomerName { get; init; } = string.Empty;
        public double TotalAmount { get; init; }
        /// <summary>
        /// Totals are kept per customer together with a currency, so amounts for one customer in
        /// different currencies are separate figures.
        /// </summary>
        public string Currency { get; init; } = string.Empty;
    }
}
