/*
 * Loads the lookup data for a production-events editor and keeps its pickers in step with each
 * other. The pickers cover batches, areas, event types ordered by the user's favorites and recent
 * picks, and the stock items and lots that belong to the chosen event type. Selection handlers
 * cascade: a new event type reloads consumable and nutrient items, a new item reloads its lots,
 * and a new lot sets the unit and refreshes the stock status. Saving writes the event, its detail
 * rows and a linked depot stock-out movement on one SQLite connection inside one transaction. The
 * transaction is committed only after every step has returned.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Core.Reporting;
using Microsoft.Data.Sqlite;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView
{
    /// <summary>
    /// Order matters here. Preferences load first because RefreshEventTypePicker sets
    /// EventTypeBox's selection, which the stock loaders read. The list reload runs after
    /// BatchFilterBox has been filled, because ReloadAsync reads that box's selection.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadEventTypePreferencesAsync();
        await LoadBatchesAsync();
        await LoadAreasAsync();
        await LoadBiologicalProductsAsync();
        await LoadConsumableStockItemsAsync((EventTypeBox.SelectedItem as OptionItem)?.Value);
        await LoadNutrientStockItemsAsync((EventTypeBox.SelectedItem as OptionItem)?.Value);
        await ReloadAsync();
        RefreshSpecialFieldState();
    }

    private async Task LoadEventTypePreferencesAsync()
    {
        _eventTypePreferences = await _eventTypePreferencesService.GetAsync(_currentUser.Id);
        RefreshEventTypePicker();
    }

    /// <summary>
    /// Each batch label joins PartiNo, UrunAdi and Durum with " | ". The edit box preselects the
    /// first batch, or nothing when the list is empty. The filter box puts AllBatchesOption in
    /// front, so its index 0 means no batch filter.
    /// </summary>
    private async Task LoadBatchesAsync()
    {
        var rows = await _batchesRepository.GetLookupAsync();
        _batchOptions = rows.Select(x => new BatchOption(x.Id, $"{x.PartiNo} | {x.UrunAdi} | {x.Durum}", x.BaslangicTarihi, x.Durum, x.UrunAdi)).ToList();

        BatchBox.ItemsSource = _batchOptions;
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;

        var filters = new List<BatchOption> { AllBatchesOption };
        filters.AddRange(_batchOptions);
        BatchFilterBox.ItemsSource = filters;
        BatchFilterBox.SelectedIndex = 0;
    }

    /// <summary>
    /// _areaOptions keeps only the real areas. The box itself shows AllAreasOption first, and index
    /// 0 selects that entry.
    /// </summary>
    private async Task LoadAreasAsync()
    {
        var rows = await _areasRepository.GetLookupAsync();
        _areaOptions = rows.Select(x => new AreaOption(x.Id, x.Ad + " (" + x.Tur + ")")).ToList();

        var filters = new List<AreaOption> { AllAreasOption };
        filters.AddRange(_areaOptions);
        AreaBox.ItemsSource = filters;
        AreaBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A null product gives an empty list without querying, and expired lots are never offered. The
    /// lot is chosen in this order: the requested lot if it is in the list, then the first lot,
    /// then none (-1). For example, asking for lot 7 when the lots are 3 and 5 selects 3.
    /// </summary>
    private async Task LoadBiologicalLotsAsync(
        long? productId,
        long? selectedLotId = null)
    {
        _biologicalLotOptions = productId == null
            ? Array.Empty<BiologicalAgentLotLookupRow>()
            : await _biologicalAgentsRepository.GetLotLookupAsync(
                productId: productId.Value,
                includeExpired: false);

        BiologicalLotBox.ItemsSource = _biologicalLotOptions.ToList();

        BiologicalLotBox.SelectedItem = _biologicalLotOptions.FirstOrDefault(x => x.Id == selectedLotId);

        if (BiologicalLotBox.SelectedItem == null)
        {
            BiologicalLotBox.SelectedIndex = _biologicalLotOptions.Count > 0 ? 0 : -1;
        }

        UpdateBiologicalLotStatus();
    }

    /// <summary>
    /// The event type decides the stock category. Types with no category get an empty list without
    /// a query. After choosing the item, this method loads that item's lots and passes the
    /// preferred lot id through.
    /// </summary>
    private async Task LoadConsumableStockItemsAsync(
        string? eventType,
        long? selectedItemId = null,
        long? selectedLotId = null)
    {
        var category = GetConsumableCategoryForEventType(eventType);

        _stockItemOptions = category == null
            ? new List<StockItemOption>()
            : (await _stockItemsRepository.GetItemsByCategoryAsync(category))
                .Select(x => new StockItemOption(
                    x.Id,
                    x.Category,
                    x.Name,
                    x.Unit))
                .ToList();

        ConsumableStockItemBox.ItemsSource = _stockItemOptions.ToList();

        ConsumableStockItemBox.SelectedItem =
            _stockItemOptions.FirstOrDefault(x => x.Id == selectedItemId);

        if (ConsumableStockItemBox.SelectedItem == null)
        {
            ConsumableStockItemBox.SelectedIndex = _stockItemOptions.Count > 0 ? 0 : -1;
        }

        // Reads the resolved selection rather than selectedItemId, so when the code falls back to
        // the first item, that item's lots still load.
        var stockItemId = (ConsumableStockItemBox.SelectedItem as StockItemOption)?.Id;

        await LoadConsumableStockLotsAsync(
            stockItemId,
            selectedLotId);
    }

    /// <summary>
    /// Runs at the end of every item change, so the lot list, the unit text, the synced main inputs
    /// and the stock status are always refreshed together.
    /// </summary>
    private async Task LoadConsumableStockLotsAsync(
        long? stockItemId,
        long? selectedLotId = null)
    {
        if (stockItemId == null)
        {
            _stockLotOptions = new List<StockLotOption>();
        }
        else
        {
            var lotRows = await _stockItemsRepository.GetLotsAsync(stockItemId.Value);

            // A lot with a blank LotNo is shown by its id, so lot 42 appears as "Lot #42".
            _stockLotOptions = lotRows
                .Select(x => new StockLotOption(
                    x.Id,
                    x.StockItemId,
                    x.DepotId,
                    string.IsNullOrWhiteSpace(x.LotNo)
                        ? "Lot #" + x.Id
                        : x.LotNo,
                    x.Unit,
                    x.CurrentQuantity))
                .ToList();
        }

        ConsumableStockLotBox.ItemsSource = _stockLotOptions.ToList();

        ConsumableStockLotBox.SelectedItem =
            _stockLotOptions.FirstOrDefault(x => x.Id == selectedLotId);

        if (ConsumableStockLotBox.SelectedItem == null)
        {
            ConsumableStockLotBox.SelectedIndex =
                _stockLotOptions.Count > 0 ? 0 : -1;
        }

        // The unit comes from the selected lot first, then from the selected item, and is cleared
        // when neither exists.
        if (ConsumableStockLotBox.SelectedItem is StockLotOption selectedLot)
        {
            ConsumableUnitBox.Text = selectedLot.Unit;
        }
        else if (ConsumableStockItemBox.SelectedItem is StockItemOption selectedItem)
        {
            ConsumableUnitBox.Text = selectedItem.Unit;
        }
        else
        {
            ConsumableUnitBox.Text = string.Empty;
        }

        SyncConsumableFieldsToMainInputs();

        await UpdateConsumableStockLotStatusAsync();
    }

    /// <summary>
    /// Only NutrientSolutionPreparationEventType loads items, all from the "Gubre" category. Any
    /// other type clears the list. Unlike the consumable path, no lots are loaded here.
    /// </summary>
    private async Task LoadNutrientStockItemsAsync(
        string? eventType,
        long? selectedItemId = null)
    {
        _nutrientStockItemOptions = eventType == NutrientSolutionPreparationEventType
            ? (await _stockItemsRepository.GetItemsByCategoryAsync("Gubre"))
                .Select(x => new StockItemOption(
                    x.Id,
                    x.Category,
                    x.Name,
                    x.Unit))
                .ToList()
            : new List<StockItemOption>();

        NutrientStockItemBox.ItemsSource = _nutrientStockItemOptions.ToList();

        NutrientStockItemBox.SelectedItem =
            _nutrientStockItemOptions.FirstOrDefault(x => x.Id == selectedItemId);

        if (NutrientStockItemBox.SelectedItem == null)
        {
            NutrientStockItemBox.SelectedIndex = _nutrientStockItemOptions.Count > 0
                ? 0
                : -1;
        }
    }

    /// <summary>
    /// Picking the all-batches entry (IsAll) sends a null batch id, so rows are not filtered by
    /// batch. The responsible filter is passed exactly as typed. The same rows then feed the count
    /// text and the cost comparison.
    /// </summary>
    private async Task ReloadAsync()
    {
        var batchFilter = BatchFilterBox.SelectedItem as BatchOption;
        var filterType = (EventTypeFilterBox.SelectedItem as OptionItem)?.Value;
        var filterPriority = (PriorityFilterBox.SelectedItem as OptionItem)?.Value;

        var rows = await _repo.GetAllAsync(
            batchFilter is { IsAll: false } ? batchFilter.Id : null,
            filterType,
            filterPriority,
            ResponsibleFilterBox.Text);

        EventsListBox.ItemsSource = rows.ToList();
        EventCountText.Text = rows.Count == 0 ? "Kayit yok." : $"{rows.Count} kayit listeleniyor.";
        RefreshCostComparison(rows);
    }

    /// <summary>
    /// As an async void event handler, any exception here would escape to the UI loop. The catch
    /// turns a failed reload into a message instead.
    /// </summary>
    private async void ApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Üretim olayları yüklenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Stock items and nutrient items are reloaded for the new type before RefreshSpecialFieldState
    /// runs, so that method sees the new lists.
    /// </summary>
    private async void EventTypeBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selectedEventType = (EventTypeBox.SelectedItem as OptionItem)?.Value;
        SyncEventTypeDisplay();
        UpdateEventTypeFavoriteMenu();
        await LoadConsumableStockItemsAsync(selectedEventType);
        await LoadNutrientStockItemsAsync(selectedEventType);
        RefreshSpecialFieldState();
    }

    private void BiologicalLotBox_SelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        UpdateBiologicalLotStatus();
    }

    /// <summary>
    /// No preferred lot is passed, so the first lot of the new item is selected. The product name
    /// is copied only for chemical events and only when the box is empty, so text the user typed is
    /// never overwritten.
    /// </summary>
    private async void ConsumableStockItemBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var stockItem = ConsumableStockItemBox.SelectedItem as StockItemOption;

        await LoadConsumableStockLotsAsync(stockItem?.Id);

        if (stockItem != null
            && IsConsumableChemicalEvent()
            && string.IsNullOrWhiteSpace(ChemicalProductBox.Text))
        {
            ChemicalProductBox.Text = stockItem.DisplayName;
        }
    }

    private async void ConsumableStockLotBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        await UpdateConsumableStockLotStatusAsync();
    }

    private void DateBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e) => UpdateDerivedDates();
    private void SpecialFields_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e) => UpdateDerivedDates();
    /// <summary>
    /// Each edit pushes the consumable fields to the main inputs before the stock status is
    /// recomputed, so the status uses the current values.
    /// </summary>
    private async void ConsumableFields_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        SyncConsumableFieldsToMainInputs();
        await UpdateConsumableStockLotStatusAsync();
    }

    private void SyncEventTypeDisplay()
    {
    }

    /// <summary>
    /// Returns early when the menu item is null. Without a selected event type the item shows
    /// "Favori Yap" and is disabled. Otherwise its header reflects whether the type is a favorite,
    /// compared with ordinal, case-sensitive matching.
    /// </summary>
    private void UpdateEventTypeFavoriteMenu()
    {
        if (EventTypeFavoriteMenuItem == null)
        {
            return;
        }

        var eventType = (EventTypeBox.SelectedItem as OptionItem)?.Value;

        if (string.IsNullOrWhiteSpace(eventType))
        {
            EventTypeFavoriteMenuItem.Header = "Favori Yap";
            EventTypeFavoriteMenuItem.IsEnabled = false;
            return;
        }

        var isFavorite = _eventTypePreferences.Favorites.Contains(eventType, StringComparer.Ordinal);

        EventTypeFavoriteMenuItem.Header = isFavorite ? "Favorilerden Kaldır" : "Favori Yap";
        EventTypeFavoriteMenuItem.IsEnabled = true;
    }

    /// <summary>
    /// ToggleFavoriteAsync returns the updated preferences, which replace the cached ones. The
    /// picker is then rebuilt so the type moves between groups and gains or loses its star.
    /// </summary>
    private async void EventTypeFavoriteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var eventType = (EventTypeBox.SelectedItem as OptionItem)?.Value;

        if (string.IsNullOrWhiteSpace(eventType))
        {
            return;
        }

        _eventTypePreferences = await _eventTypePreferencesService.ToggleFavoriteAsync(
            _currentUser.Id,
            eventType);

        RefreshEventTypePicker();
        UpdateEventTypeFavoriteMenu();
    }

    /// <summary>
    /// Builds three groups: favorites, then recent types that are not favorites, then the rest.
    /// Each group keeps the order of EventTypeOptions. For example, with options A, B, C, D,
    /// favorites {C} and recent {A, C}, the order is C, A, B, D.
    /// </summary>
    private void RefreshEventTypePicker()
    {
        var selectedValue = (EventTypeBox.SelectedItem as OptionItem)?.Value;
        var source = EventTypeOptions.ToList();

        var ordered = source
            .Where(x => _eventTypePreferences.Favorites.Contains(
                x.Value,
                StringComparer.Ordinal))
            .Concat(source
                .Where(x => _eventTypePreferences.Recent.Contains(
                    x.Value,
                    StringComparer.Ordinal)
                    && !_eventTypePreferences.Favorites.Contains(
                        x.Value,
                        StringComparer.Ordinal)))
            .Concat(source
                .Where(x => !_eventTypePreferences.Favorites.Contains(
                        x.Value,
                        StringComparer.Ordinal)
                    && !_eventTypePreferences.Recent.Contains(
                        x.Value,
                        StringComparer.Ordinal)))
            .Select(CreateDisplayedEventTypeOption)
            .ToList();

        EventTypeBox.ItemsSource = ordered;

        // The rebuilt items are new instances with new labels, so the old selection is matched by
        // Value. If that value is gone or was null, the first item is selected.
        var selected = ordered.FirstOrDefault(x =>
            x.Value == selectedValue)
            ?? ordered.FirstOrDefault();

        EventTypeBox.SelectedItem = selected;

        SyncEventTypeDisplay();

        UpdateEventTypeFavoriteMenu();
    }

    /// <summary>
    /// Returns a new OptionItem instead of changing the source option, so EventTypeOptions keeps
    /// its plain labels. Rebuilding the picker again never adds a second star.
    /// </summary>
    private OptionItem CreateDisplayedEventTypeOption(OptionItem option)
    {
        var label = _eventTypePreferences.Favorites.Contains(
            option.Value,
            StringComparer.Ordinal)
            ? "★ " + option.Label
            : option.Label;

        return new OptionItem(option.Value, label);
    }

    /// <summary>
    /// Reuses the rows already shown instead of querying again. A list with no items source is
    /// treated as empty.
    /// </summary>
    private void CostComparisonPanel_PeriodChanged(object? sender, ComparisonPeriodType e)
    {
        var existingRows =
            EventsListBox.ItemsSource
            ?.Cast<ProductionEventRow>()
            .ToList()
            ?? [];

        RefreshCostComparison(existingRows);
    }

    /// <summary>
    /// A null eventId inserts a new event and uses the id the insert returns. Otherwise the
    /// existing row is updated. The details and the depot movement then use that id on the same
    /// connection and transaction.
    /// </summary>
    private async Task<long> SaveProductionEventWithMovementAsync(
        long? eventId,
        BatchOption batch,
        string eventType,
        string date,
        string time,
        string? description,
        string? responsible,
        long? areaId,
        string? status,
        string? priority,
        double? amount,
        string? unit,
        double cost,
        string currency,
        string? location,
        SpecialEventData specialData)
    {
        await using var con = new SqliteConnection(
            DbPaths.GetConnectionString());

        await con.OpenAsync();

        // BeginTransactionAsync returns a DbTransaction. The repositories take a
        // SqliteTransaction, hence the cast.
        await using var tx = (SqliteTransaction)await con.BeginTransactionAsync();

        long savedEventId;

        if (eventId is not null)
        {
            savedEventId = eventId.Value;

            await _repo.UpdateAsync(
                con,
                tx,
                savedEventId,
                batch.Id,
                eventType,
                date,
                time,
                description,
                responsible,
                areaId,
                status,
                priority,
                amount,
                unit,
                cost,
                currency,
                location);
        }
        else
        {
            savedEventId = await _repo.InsertAsync(
                con,
                tx,
                batch.Id,
                eventType,
                date,
                time,
                description,
                responsible,
                areaId,
                status,
                priority,
                amount,
                unit,
                cost,
                currency,
                location);
        }

        await _repo.ReplaceDetailsAsync(
            con,
            tx,
            savedEventId,
            specialData.Details);

        await SyncDepotMovementFromProductionEventAsync(
            con,
            tx,
            savedEventId,
            batch,
            eventType,
            date,
            time,
            responsible,
            description,
            unit,
            specialData.ConsumableStockMovementDraft);

        // This line is reached only if every write above succeeded. If any step throws, the
        // transaction is disposed without a commit, so no partial event, detail or movement is
        // saved.
        await tx.CommitAsync();

        return savedEventId;
    }

    /// <summary>
    /// Finds the movement already linked to this event by the source module "ProductionEvents" and
    /// the event id. It then cancels, inserts or updates that movement to match the current draft.
    /// </summary>
    private async Task SyncDepotMovementFromProductionEventAsync(
        SqliteConnection con,
        SqliteTransaction tx,
        long eventId,
        BatchOption batch,
        string eventType,
        string date,
        string time,
        string? responsible,
        string? description,
        string? unit,
        ConsumableStockMovementDraft? draft)
    {
        var existingMovement = await _depotMovementsRepository.GetMovementBySourceAsync(
            con,
            tx,
            "ProductionEvents",
            eventId);

        // Without a draft, any linked movement is cancelled rather than deleted, and nothing else
        // is written.
        if (draft == null)
        {
            if (existingMovement != null)
            {
                await _depotMovementsRepository.CancelMovementAsync(
                    con,
                    tx,
                    existingMovement.Id);
            }

            return;
        }

        // Runs before any insert or update, using the draft's lot and amount. The existing
        // movement id is passed as well, or null when there is none. If this throws, the
        // transaction is left uncommitted.
        await _depotMovementsRepository.ValidateAvailableStockAsync(
            con,
            tx,
            draft.StockLotId,
            draft.Amount,
            existingMovement?.Id);

        // Labelled values that BuildNotes combines with the event description into the movement's
        // note text.
        var noteParts = new (string Label, string? Value)[]
        {
            ("Kaynak Modül", "Üretim Olayları"),
            ("Olay Türü", DisplayEventType(eventType)),
            ("Parti", batch.DisplayName),
            ("Depo Ürünü", draft.StockItemName),
            ("Lot", draft.StockLotDisplayName)
        };

        var movementNotes = BuildNotes(description, noteParts);

        // A new movement is a "DepodanCikis" out of the draft's depot, with no target depot. It is
        // flagged as created automatically, linked back to this event, and given the status
        // "Kesin".
        if (existingMovement == null)
        {
            await _depotMovementsRepository.InsertStockLotMovementAsync(
                con,
                tx,
                draft.StockItemId,
                draft.StockLotId,
                draft.DepotId,
                "DepodanCikis",
                date,
                time,
                draft.Amount,
                draft.Unit,
                kaynakDepoId: draft.DepotId,
                hedefDepoId: null,
                kaynakModul: "ProductionEvents",
                kaynakKayitId: eventId,
                kaynakTip: eventType,
                otomatikOlustu: true,
                sorumluKisi: responsible,
                belgeNo: null,
                aciklama: movementNotes,
                durum: "Kesin");

            return;
        }

        // An existing movement is rewritten in place with the same values as a new one.
        // iptalEdildi is set to false, so the movement is stored as not cancelled.
        await _depotMovementsRepository.UpdateStockLotMovementAsync(
            con,
            tx,
            id: existingMovement.Id,
            stockItemId: draft.StockItemId,
            stockLotId: draft.StockLotId,
            depoId: draft.DepotId,
            hareketTuru: "DepodanCikis",
            tarih: date,
            saat: time,
            miktar: draft.Amount,
            birim: draft.Unit,
            kaynakDepoId: draft.DepotId,
            hedefDepoId: null,
            kaynakModul: "ProductionEvents",
            kaynakKayitId: eventId,
            kaynakTip: eventType,
            otomatikOlustu: true,
            iptalEdildi: false,
            sorumluKisi: responsible,
            belgeNo: null,
            aciklama: movementNotes,
            durum: "Kesin");
    }
}
