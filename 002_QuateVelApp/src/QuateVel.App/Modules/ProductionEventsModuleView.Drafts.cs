/*
 * Holds the draft records for pending biological usage and consumable stock movements, and fills
 * the biological product and lot pickers. Product loading binds the product list, picks a product,
 * then loads that product's lots, and changing the product reloads the lots.
 */
using QuateVel.App.Services;
using QuateVel.Core;
using QuateVel.Data;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    private sealed record BiologicalUsageDraft(
        long ProductId,
        long LotId,
        string TargetPest,
        double UsedAmount,
        string Unit,
        string ApplicationDate,
        string ControlPeriod,
        string? Notes);

    private async Task LoadBiologicalProductsAsync(long? selectedProductId = null, long? selectedLotId = null)
    {
        // Inactive products are included, so a requested inactive product can still be matched
        // below.
        _biologicalProductOptions = await _biologicalAgentsRepository.GetProductLookupAsync(activeOnly: false);
        BiologicalProductBox.ItemsSource = _biologicalProductOptions.ToList();
        // A null or unknown id matches nothing; for example, with ids 5 and 9 and 12 requested,
        // the fallback below picks 5.
        BiologicalProductBox.SelectedItem = _biologicalProductOptions.FirstOrDefault(x => x.Id == selectedProductId);
        if (BiologicalProductBox.SelectedItem is null)
        {
            // On an empty list the index is -1, and lots are then loaded with a null product id.
            BiologicalProductBox.SelectedIndex = _biologicalProductOptions.Count > 0 ? 0 : -1;
        }

        await LoadBiologicalLotsAsync((BiologicalProductBox.SelectedItem as BiologicalAgentProductLookupRow)?.Id, selectedLotId);
    }

    private async void BiologicalProductBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // No lot id is passed here, so no lot is requested for preselection after a user change.
        await LoadBiologicalLotsAsync((BiologicalProductBox.SelectedItem as BiologicalAgentProductLookupRow)?.Id);
    }

    private sealed record ConsumableStockMovementDraft(
        long StockItemId,
        string StockItemName,
        long StockLotId,
        string StockLotDisplayName,
        long DepotId,
        double Amount,
        string Unit,
        string? Notes);

    /// <summary>
    /// Groups an event's detail values with the optional drafts that go with it, where null means
    /// that draft is absent.
    /// </summary>
    private sealed record SpecialEventData(
        IReadOnlyList<ProductionEventDetailValue> Details,
        PlantHealthSyncDraft? SyncDraft,
        BiologicalUsageDraft? BiologicalUsageDraft,
        ConsumableStockMovementDraft? ConsumableStockMovementDraft);
}
