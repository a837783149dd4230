/*
 * Runs a stock screen where stock items and their lots are edited side by side. When the control
 * is attached to the visual tree, it loads the supplier, depot and item pickers, then the item and
 * lot lists, then clears both forms. Selecting an item fills the item form, picks that item in the
 * lot form and narrows the lot list through a shared filter id. Selecting a lot fills the lot
 * form. Saves and active toggles write through the repository, and ReloadAsync then rebuilds the
 * lists and pickers, so the option objects are replaced after every write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using QuateVel.Data;
using System.Threading.Tasks;

namespace QuateVel.App.Modules;

public partial class StockItemsModuleView : UserControl
{
    private readonly StockItemsRepository _stockItemsRepository = new();
    private readonly SuppliersRepository _suppliersRepository = new();
    private readonly DepotsRepository _depotsRepository = new();

    /// <summary>
    /// Null means the item form is creating a new record. A list selection sets it and
    /// ResetItemForm clears it. SaveItemAsync uses it, not the button pressed, to choose between
    /// insert and update.
    /// </summary>
    private long? _editingItemId;
    /// <summary>
    /// Works like _editingItemId, but for the lot form. SaveLotAsync inserts when this is null and
    /// updates otherwise.
    /// </summary>
    private long? _editingLotId;
    /// <summary>
    /// Passed to GetLotsWithItemAndDepotAsync to narrow the lot list to one item. When null, lots
    /// of all items are listed. ResetLotForm also uses it to keep that item picked in the lot form.
    /// </summary>
    private long? _selectedItemFilterId;

    /// <summary>
    /// Last loaded rows. SelectItemById and SelectLotById search these after a reload to restore
    /// the selection by id.
    /// </summary>
    private IReadOnlyList<StockItemManagementRow> _itemRows = [];
    private IReadOnlyList<StockLotManagementRow> _lotRows = [];
    private IReadOnlyList<ItemOption> _itemOptions = [];
    private IReadOnlyList<SupplierOption> _supplierOptions = [];
    private IReadOnlyList<DepotOption> _depotOptions = [];

    /// <summary>
    /// Value is what gets saved and is matched against row.Category. DisplayName is what the combo
    /// box shows, through ToString.
    /// </summary>
    private static readonly CategoryOption[] CategoryOptions =
    [
        new("Ilac", "İlaç"),
        new("Gubre", "Gübre"),
        new("Biyoteknik", "Biyoteknik"),
        new("Sarf", "Sarf"),
        new("Diger", "Diğer")
    ];

    /// <summary>
    /// Index 0, "kg", is the default unit whenever a form is reset.
    /// </summary>
    private static readonly string[] UnitOptions = ["kg", "g", "litre", "ml", "adet", "paket", "koli"];

    public StockItemsModuleView()
    {
        InitializeComponent();

        ItemCategoryBox.ItemsSource = CategoryOptions.ToList();
        ItemUnitBox.ItemsSource = UnitOptions;
        LotUnitBox.ItemsSource = UnitOptions;

        // Handled on every attach, so detaching and re-attaching the view reloads everything.
        // SafeLoadAsync catches load errors and shows them in a dialog.
        AttachedToVisualTree += async (_, _) => await SafeLoadAsync();
    }

    private async Task SafeLoadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Stok ürünleri ekranı yüklenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Lookups come first so that the item options exist before ResetLotForm searches them. The
    /// resets run last. ResetItemForm clears the item filter and reloads the lot list unfiltered.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadLookupsAsync();
        await ReloadAsync();
        ResetItemForm();
        ResetLotForm();
    }

    private async Task LoadLookupsAsync()
    {
        // Inactive items are included, so old lots can still show their item in the picker. There,
        // ItemOption.DisplayName adds "(Pasif)" to inactive items, and Active is treated as true
        // only when the flag equals 1.
        var itemRows = (await _stockItemsRepository.GetManagementItemsAsync(includeInactive: true)).ToList();
        _itemOptions = itemRows
            .Select(x => new ItemOption(x.Id, x.Name, x.Unit, x.Active == 1))
            .ToList();

        var suppliers = await _suppliersRepository.GetLookupAsync(null, true, false);
        _supplierOptions = suppliers
            .Select(x => new SupplierOption(x.Id, $"{x.Ad} ({x.Tur})"))
            .ToList();

        var depots = await _depotsRepository.GetLookupAsync(true);
        _depotOptions = depots
            .Select(x => new DepotOption(x.Id, x.Ad))
            .ToList();

        // Each picker gets its own new list, built from the freshly loaded options.
        ItemSupplierBox.ItemsSource = _supplierOptions.ToList();
        LotDepotBox.ItemsSource = _depotOptions.ToList();
        LotItemBox.ItemsSource = _itemOptions.ToList();
    }

    private async Task ReloadAsync()
    {
        _itemRows = (await _stockItemsRepository.GetManagementItemsAsync(includeInactive: true)).ToList();
        ItemsListBox.ItemsSource = _itemRows.ToList();
        ItemCountText.Text = _itemRows.Count == 0 ? "Kayıt yok." : $"{_itemRows.Count} stok ürünü listeleniyor.";

        // Uses the current item filter, so after a save the lot list stays narrowed to the
        // selected item.
        _lotRows = (await _stockItemsRepository.GetLotsWithItemAndDepotAsync(_selectedItemFilterId, includeInactiveLots: true)).ToList();
        LotsListBox.ItemsSource = _lotRows.ToList();
        // Example: with the filter set and 3 lots, the text reads "3 lot listeleniyor (seçili ürün
        // filtresiyle).". With no rows it reads "Kayıt yok." whether or not a filter is set.
        LotCountText.Text = _lotRows.Count == 0
            ? "Kayıt yok."
            : _selectedItemFilterId.HasValue
                ? $"{_lotRows.Count} lot listeleniyor (seçili ürün filtresiyle)."
                : $"{_lotRows.Count} lot listeleniyor.";

        // Reloads the pickers as well, so new, renamed or toggled items appear in the lot item
        // picker.
        await LoadLookupsAsync();
    }

    private async void SaveItem_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await SaveItemAsync(requireExisting: false);
    private async void UpdateItem_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await SaveItemAsync(requireExisting: true);

    private async Task SaveItemAsync(bool requireExisting)
    {
        try
        {
            // Only the Update button requires a selection. Pressing Save while an item is selected
            // still updates it, because the branch below checks _editingItemId.
            if (requireExisting && _editingItemId is null)
            {
                await ShowMessageAsync("Güncellemek için listeden bir stok ürünü seçin.");
                return;
            }

            var name = ItemNameBox.Text?.Trim();
            var category = (ItemCategoryBox.SelectedItem as CategoryOption)?.Value;
            var unit = ItemUnitBox.SelectedItem?.ToString();
            var supplierId = (ItemSupplierBox.SelectedItem as SupplierOption)?.Id;
            var notes = ItemNotesBox.Text?.Trim();
            // An indeterminate (null) checkbox counts as active.
            var active = ItemActiveBox.IsChecked ?? true;

            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowMessageAsync("Ürün adı boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(category))
            {
                await ShowMessageAsync("Kategori seçmelisiniz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim seçmelisiniz.");
                return;
            }

            if (_editingItemId is null)
            {
                // The license feature check applies only to creating records. When it returns
                // false, the save ends here without a message from this method.
                if (!await QuateVel.App.Services.AppLicenseService.EnsureFeatureAsync(this, QuateVel.App.Services.LicenseFeature.KayitOlusturma))
                    return;
                await _stockItemsRepository.InsertItemAsync(name, category, unit, supplierId, notes, active);
            }
            else
            {
                await _stockItemsRepository.UpdateItemAsync(_editingItemId.Value, name, category, unit, supplierId, notes, active);
            }

            // The reload runs before the reset. ResetItemForm then clears the item filter and
            // starts a second, unfiltered lot reload.
            await ReloadAsync();
            ResetItemForm();
            await ShowMessageAsync("Stok ürünü kaydedildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Stok ürünü kaydedilemedi: {ex.Message}");
        }
    }

    private async void ToggleItemActive_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ItemsListBox.SelectedItem is not StockItemManagementRow row)
        {
            await ShowMessageAsync("Durumunu değiştirmek için listeden bir stok ürünü seçin.");
            return;
        }

        // The action is the opposite of the current flag: a row with Active 1 is deactivated, any
        // other value is activated.
        var activate = row.Active != 1;
        if (!await ConfirmAsync(activate ? $"'{row.Name}' stok ürününü tekrar aktif etmek istiyor musunuz?" : $"'{row.Name}' stok ürününü pasifleştirmek istiyor musunuz?"))
        {
            return;
        }

        try
        {
            await _stockItemsRepository.SetItemActiveAsync(row.Id, activate);
            _editingItemId = row.Id;
            await ReloadAsync();
            // The reload replaces the list's items. Selecting the row again by id triggers
            // ItemsListBox_SelectionChanged, which refills the form and restores the lot filter.
            SelectItemById(row.Id);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Stok ürünü durumu değiştirilemedi: {ex.Message}");
        }
    }

    private void ClearItem_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ResetItemForm();

    /// <summary>
    /// A null selection, for example after a reload or reset, leaves the form and filter unchanged.
    /// </summary>
    private void ItemsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ItemsListBox.SelectedItem is not StockItemManagementRow row)
        {
            return;
        }

        _editingItemId = row.Id;
        _selectedItemFilterId = row.Id;
        ItemNameBox.Text = row.Name;
        // A category not in CategoryOptions gives null and clears the combo box selection.
        ItemCategoryBox.SelectedItem = CategoryOptions.FirstOrDefault(x => x.Value == row.Category);
        ItemUnitBox.SelectedItem = row.Unit;
        // A row without a supplier matches no option, so the supplier selection is cleared.
        ItemSupplierBox.SelectedItem = _supplierOptions.FirstOrDefault(x => x.Id == row.SupplierId);
        ItemActiveBox.IsChecked = row.Active == 1;
        ItemNotesBox.Text = row.Notes ?? string.Empty;
        ToggleItemActiveButton.Content = row.Active == 1 ? "Pasifleştir" : "Aktif Et";

        // Pre-fills the lot form with this item and its unit, so a new lot can be added for it
        // right away.
        LotItemBox.SelectedItem = _itemOptions.FirstOrDefault(x => x.Id == row.Id);
        LotUnitBox.SelectedItem = row.Unit;
        // The reload is started but not awaited, so the form fills at once while the lot list
        // refreshes later.
        _ = ReloadLotsForSelectedItemAsync();
    }

    /// <summary>
    /// Refreshes only the lot list and its count text. The item list and pickers are left as they
    /// are.
    /// </summary>
    private async Task ReloadLotsForSelectedItemAsync()
    {
        _lotRows = (await _stockItemsRepository.GetLotsWithItemAndDepotAsync(_selectedItemFilterId, includeInactiveLots: true)).ToList();
        LotsListBox.ItemsSource = _lotRows.ToList();
        LotCountText.Text = _lotRows.Count == 0
            ? "Kayıt yok."
            : _selectedItemFilterId.HasValue
                ? $"{_lotRows.Count} lot listeleniyor (seçili ürün filtresiyle)."
                : $"{_lotRows.Count} lot listeleniyor.";
    }

    private async void AddLot_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await SaveLotAsync(requireExisting: false);
    private async void UpdateLot_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await SaveLotAsync(requireExisting: true);

    private async Task SaveLotAsync(bool requireExisting)
    {
        try
        {
            if (requireExisting && _editingLotId is null)
            {
                await ShowMessageAsync("Güncellemek için listeden bir lot seçin.");
                return;
            }

            if (LotItemBox.SelectedItem is not ItemOption item)
            {
                await ShowMessageAsync("Lot eklemek için bir stok ürünü seçmelisiniz.");
                return;
            }

            // Tries invariant first and Turkish second. NumberStyles.Float allows no thousands
            // separator, so "1,5" fails invariant and then parses as 1.5 under tr-TR. "1.500"
            // parses as 1.5 under invariant, not 1500. Empty or null text fails both.
            if (!double.TryParse(LotQuantityBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var quantity) &&
                !double.TryParse(LotQuantityBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out quantity))
            {
                await ShowMessageAsync("Miktar alanı geçersiz.");
                return;
            }

            // Zero is accepted. Only negative quantities are rejected.
            if (quantity < 0)
            {
                await ShowMessageAsync("Miktar negatif olamaz.");
                return;
            }

            // If no unit is selected, the picked item's own unit is used.
            var unit = LotUnitBox.SelectedItem?.ToString() ?? item.Unit;
            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim seçmelisiniz.");
                return;
            }

            var depotId = (LotDepotBox.SelectedItem as DepotOption)?.Id;
            // NormalizeOptionalDate returns null both for blank and for unparsable text. The check
            // below separates the two: blank means no date, while non-blank text that gives null
            // is rejected.
            var expireDate = NormalizeOptionalDate(LotExpireDateBox.Text);
            if (expireDate is null && !string.IsNullOrWhiteSpace(LotExpireDateBox.Text))
            {
                await ShowMessageAsync("Son kullanma tarihi geçersiz.");
                return;
            }

            var notes = LotNotesBox.Text?.Trim();
            var active = LotActiveBox.IsChecked ?? true;

            if (_editingLotId is null)
            {
                if (!await QuateVel.App.Services.AppLicenseService.EnsureFeatureAsync(this, QuateVel.App.Services.LicenseFeature.KayitOlusturma))
                    return;
                await _stockItemsRepository.InsertLotAsync(item.Id, LotNoBox.Text, depotId, quantity, unit, expireDate, notes, active);
            }
            else
            {
                await _stockItemsRepository.UpdateLotAsync(_editingLotId.Value, item.Id, LotNoBox.Text, depotId, quantity, unit, expireDate, notes, active);
            }

            // The reload keeps the item filter, and ResetLotForm then picks the filtered item
            // again in the lot item picker.
            await ReloadAsync();
            ResetLotForm();
            await ShowMessageAsync("Stok lotu kaydedildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Stok lotu kaydedilemedi: {ex.Message}");
        }
    }

    private async void ToggleLotActive_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (LotsListBox.SelectedItem is not StockLotManagementRow row)
        {
            await ShowMessageAsync("Durumunu değiştirmek için listeden bir lot seçin.");
            return;
        }

        var activate = row.Active != 1;
        // A lot without a number is labelled by its id, e.g. "Lot #42".
        var lotText = string.IsNullOrWhiteSpace(row.LotNo) ? $"Lot #{row.Id}" : row.LotNo;
        if (!await ConfirmAsync(activate ? $"'{lotText}' lotunu tekrar aktif etmek istiyor musunuz?" : $"'{lotText}' lotunu pasifleştirmek istiyor musunuz?"))
        {
            return;
        }

        try
        {
            await _stockItemsRepository.SetLotActiveAsync(row.Id, activate);
            await ReloadAsync();
            // Re-selecting after the reload fires LotsListBox_SelectionChanged, which refills the
            // lot form with the updated row.
            SelectLotById(row.Id);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Stok lotu durumu değiştirilemedi: {ex.Message}");
        }
    }

    private void ClearLot_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ResetLotForm();

    private void LotItemBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LotItemBox.SelectedItem is not ItemOption item)
        {
            return;
        }

        // The item's unit is filled in only when no unit is chosen, so a unit the user already
        // picked is kept.
        if (LotUnitBox.SelectedItem is null)
        {
            LotUnitBox.SelectedItem = item.Unit;
        }
    }

    private void LotsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LotsListBox.SelectedItem is not StockLotManagementRow row)
        {
            return;
        }

        _editingLotId = row.Id;
        // If the lot's item is missing from the options, the picker is cleared. SaveLotAsync then
        // refuses to save until an item is picked.
        LotItemBox.SelectedItem = _itemOptions.FirstOrDefault(x => x.Id == row.StockItemId);
        LotNoBox.Text = row.LotNo ?? string.Empty;
        LotDepotBox.SelectedItem = _depotOptions.FirstOrDefault(x => x.Id == row.DepotId);
        // Written with the invariant culture and at most two decimals (12.5 gives "12.5", 3 gives
        // "3"). SaveLotAsync tries invariant first, so the text parses back to the same value.
        LotQuantityBox.Text = row.CurrentQuantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        LotUnitBox.SelectedItem = row.Unit;
        LotExpireDateBox.Text = QuateVel.App.Services.DisplayFormatter.InputDate(row.ExpireDate);
        LotActiveBox.IsChecked = row.Active == 1;
        LotNotesBox.Text = row.Notes ?? string.Empty;
        ToggleLotActiveButton.Content = row.Active == 1 ? "Lot Pasifleştir" : "Lot Aktif Et";
    }

    private void ResetItemForm()
    {
        _editingItemId = null;
        // Clearing the filter makes the lot list show the lots of all items again on the reload
        // below.
        _selectedItemFilterId = null;
        ItemsListBox.SelectedItem = null;
        ItemNameBox.Text = string.Empty;
        ItemCategoryBox.SelectedIndex = 0;
        ItemUnitBox.SelectedIndex = 0;
        ItemSupplierBox.SelectedIndex = -1;
        ItemActiveBox.IsChecked = true;
        ItemNotesBox.Text = string.Empty;
        ToggleItemActiveButton.Content = "Pasifleştir";
        _ = ReloadLotsForSelectedItemAsync();
    }

    private void ResetLotForm()
    {
        _editingLotId = null;
        LotsListBox.SelectedItem = null;
        // While an item filter is set, the lot form keeps that item picked, so repeated lot
        // entries stay on the same item.
        LotItemBox.SelectedItem = _selectedItemFilterId is null
            ? null
            : _itemOptions.FirstOrDefault(x => x.Id == _selectedItemFilterId.Value);
        LotNoBox.Text = string.Empty;
        LotDepotBox.SelectedIndex = -1;
        LotQuantityBox.Text = "0";
        LotUnitBox.SelectedIndex = 0;
        LotExpireDateBox.Text = string.Empty;
        LotActiveBox.IsChecked = true;
        LotNotesBox.Text = string.Empty;
        ToggleLotActiveButton.Content = "Lot Pasifleştir";

        // The item's unit replaces the default "kg" set just above.
        if (LotItemBox.SelectedItem is ItemOption item)
        {
            LotUnitBox.SelectedItem = item.Unit;
        }
    }

    /// <summary>
    /// Returns null for blank or unparsable input. Otherwise it returns the date as a yyyy-MM-dd
    /// string without the time part. Turkish day-first forms are tried before invariant month-first
    /// forms, so ambiguous numeric dates are read day first.
    /// </summary>
    private static string? NormalizeOptionalDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        if (!DateTime.TryParse(text, turkish, System.Globalization.DateTimeStyles.None, out var parsed) &&
            !DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
        {
            return null;
        }

        return parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void SelectItemById(long id) => ItemsListBox.SelectedItem = _itemRows.FirstOrDefault(x => x.Id == id);
    private void SelectLotById(long id) => LotsListBox.SelectedItem = _lotRows.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// Shows the dialog over the hosting window when the view sits in one. Otherwise it falls back
    /// to the dialog overload without an owner.
    /// </summary>
    private async Task ShowMessageAsync(string message)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            await DialogService.ShowMessageAsync("Bilgi", message);
            return;
        }

        await DialogService.ShowMessageAsync(owner, "Bilgi", message);
    }

    /// <summary>
    /// Returns the user's choice. ConfirmAsync is awaited before any toggle, so nothing changes
    /// unless it returns true.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return await DialogService.ShowConfirmationAsync("Onay", message);
        }

        return await DialogService.ShowConfirmationAsync(owner, "Onay", message);
    }

    /// <summary>
    /// ToString supplies the combo box text. An inactive item shows as "Name (Pasif)", so it stays
    /// pickable in the lot form but is marked.
    /// </summary>
    private sealed record ItemOption(long Id, string Name, string Unit, bool Active)
    {
        public string DisplayName => Active ? Name : $"{Name} (Pasif)";
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// The display text is built in LoadLookupsAsync as name followed by the type in parentheses.
    /// </summary>
    private sealed record SupplierOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record DepotOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record CategoryOption(string Value, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
