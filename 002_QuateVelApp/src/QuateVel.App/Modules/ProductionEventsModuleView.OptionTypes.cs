/*
 * Holds immutable record types nested in the module view that pair identifiers or values with
 * display text. Each option record overrides ToString, so a control that shows items by their
 * string form displays that text. PlantHealthSyncDraft instead groups plant-health fields, with an
 * optional date.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using QuateVel.App.Services;
using Microsoft.Data.Sqlite;
using TextBox = Avalonia.Controls.TextBox;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    private sealed record OptionItem(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// IsAll defaults to false, so ordinary batch entries need not pass it.
    /// </summary>
    private sealed record BatchOption(long Id, string DisplayName, string BaslangicTarihi, string Durum, string ProductName, bool IsAll = false)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record AreaOption(long Id, string DisplayName, bool IsAll = false)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record StockItemOption(long Id, string Category, string DisplayName, string Unit)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record StockLotOption(long Id, long StockItemId, long? DepotId, string DisplayName, string Unit, double CurrentQuantity)
    {
        /// <summary>
        /// The text appends the current quantity, formatted by DisplayFormatter.NumberText with 2
        /// as its second argument, and the unit after a " | " separator, so the stock on hand shows
        /// next to the lot name.
        /// </summary>
        public override string ToString() => $"{DisplayName} | {DisplayFormatter.NumberText(CurrentQuantity, 2)} {Unit}";
    }

    private sealed record PlantHealthSyncDraft(
        string PestOrDiseaseName,
        string UsedProductName,
        string ActiveIngredient,
        string Dose,
        double? UsedAmount,
        string Unit,
        int? QuarantineDays,
        string SafeHarvestDate,
        string Notes,
        DateTime? OverrideDate = null);
}
