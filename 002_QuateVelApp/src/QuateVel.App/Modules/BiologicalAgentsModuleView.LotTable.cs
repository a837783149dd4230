/*
 * Drives a screen for biological control agent products and their stock lots, with a product form,
 * a lot form, a filtered lot list, summary counters and table exports. LoadWorkspace is the
 * central refresh: it rebuilds every selector, the summary and the lot list, and it raises a flag
 * so the product selection handler ignores the selection changes this causes. Save and delete
 * handlers write through AppDatabase.BiologicalAging and then call LoadWorkspace with the product
 * id to keep selected. _lotTable holds the rows currently listed, and it is what the Excel, PDF
 * and print actions export.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using System.Data;
using System.Globalization;
using QuateVel.App.Controls;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class BiologicalAgentsModuleView : UserControl
{
    /// <summary>
    /// Starts as an empty table with the full column set, so an export run before the first load
    /// still has a schema. LoadLotTable replaces it with the filtered rows.
    /// </summary>
    private DataTable _lotTable = CreateEmptyLotTable();
    /// <summary>
    /// Maps a lot id to its product id and name. LoadProductContext rebuilds it on every workspace
    /// reload.
    /// </summary>
    private Dictionary<int, (int ProductId, string ProductName)> _productContext = [];
    /// <summary>
    /// True only while LoadWorkspace rebuilds the selectors. During that time
    /// ProductSelectBox_SelectionChanged returns at once, so repopulating the product list does not
    /// clear or refill the product form.
    /// </summary>
    private bool _suppressAvailableSelection;

    public BiologicalAgentsModuleView()
    {
        InitializeComponent();
        LoadWorkspace();
    }

    /// <summary>
    /// Refreshes the whole screen and optionally reselects a product. The finally block clears the
    /// suppression flag even if a load throws; without it, later product selections would be
    /// ignored.
    /// </summary>
    private void LoadWorkspace(int? selectedProductId = null)
    {
        HidePopupPreview();
        LoadProductContext();
        _suppressAvailableSelection = true;

        try
        {
            LoadFilterComboBoxes();
            LoadProductSelectors(selectedProductId);
            UpdateSummary();
            LoadLotTable();
        }
        finally
        {
            _suppressAvailableSelection = false;
        }
    }

    /// <summary>
    /// The value "-" means no status filter. The previous choice is kept if it is still in the
    /// list, and otherwise falls back to "-".
    /// </summary>
    private void LoadFilterComboBoxes()
    {
        var selectedStatus = StatusFilterBox.SelectedItem?.ToString() ?? "-";
        StatusFilterBox.ItemsSource = new[] { "-", AppDatabase.BiologicalAging.Current, AppDatabase.BiologicalAging.Warning, AppDatabase.BiologicalAging.Expired, AppDatabase.BiologicalAging.Quarantine, AppDatabase.BiologicalAging.Used };
        StatusFilterBox.SelectedItem = StatusFilterBox.ItemsSource.Cast<string>().Contains(selectedStatus) ? selectedStatus : "-";
    }

    /// <summary>
    /// Current selections are read before any ItemsSource is replaced and are assigned again
    /// afterwards. The product id comes from the argument first, then ProductSelectBox, then
    /// LotProductBox.
    /// </summary>
    private void LoadProductSelectors(int? selectedProductId = null)
    {
        var selectedId = selectedProductId ?? ProductSelectBox.SelectedValue as int? ?? LotProductBox.SelectedValue as int?;
        var categorySelected = CategoryBox.SelectedItem?.ToString();
        var formSelected = FormBox.SelectedItem?.ToString();
        var supplierSelected = SupplierBox.SelectedItem?.ToString();
        var unitSelected = LotUnitBox.SelectedItem?.ToString();

        ProductSelectBox.ItemsSource = AppDatabase.BiologicalAging.GetProducts();
        ProductSelectBox.DisplayMemberBinding = null;
        // With this binding, SelectedValue is the product's Id, and the rest of the class reads it
        // as an int?.
        ProductSelectBox.SelectedValueBinding = new Binding("Id");
        ProductSelectBox.ItemTemplate = null;
        ProductSelectBox.SelectedValue = selectedId;

        CategoryBox.ItemsSource = AppDatabase.BiologicalAging.GetCategories();
        FormBox.ItemsSource = AppDatabase.BiologicalAging.GetForms();
        SupplierBox.ItemsSource = AppDatabase.BiologicalAging.GetSuppliers();
        LotProductBox.ItemsSource = AppDatabase.BiologicalAging.GetProductOptions();
        // Matches the lot's product option by id. If no option matches, the selection becomes
        // null.
        LotProductBox.SelectedItem = LotProductBox.ItemsSource.OfType<ProductOption>().FirstOrDefault(x => x.Id == selectedId);
        LotUnitBox.ItemsSource = new[] { AppDatabase.BiologicalAging.UnitMl, AppDatabase.BiologicalAging.UnitGram };
        // With nothing selected before, the unit defaults to millilitres.
        LotUnitBox.SelectedItem = unitSelected ?? AppDatabase.BiologicalAging.UnitMl;
        CategoryBox.SelectedItem = categorySelected;
        FormBox.SelectedItem = formSelected;
        SupplierBox.SelectedItem = supplierSelected;
    }

    /// <summary>
    /// Rebuilds the listed lots from the full lot set using the status filter and the search box.
    /// With no status filter, Expired and Used lots are counted as archived and not listed.
    /// Example: an Expired lot with the filter at "-" goes to removed, but with the filter set to
    /// Expired it is listed.
    /// </summary>
    private void LoadLotTable()
    {
        var table = AppDatabase.BiologicalAging.GetLots();
        // Clone copies only the columns, so the filtered rows can be imported into an empty table
        // with the same schema.
        _lotTable = table.Clone();
        DataTable removed = new();

        var statusFilter = StatusFilterBox.SelectedItem?.ToString() ?? "-";
        var keyword = SearchFilterBox.Text?.Trim() ?? "";

        foreach (DataRow row in table.Rows)
        {
            // A null status is treated as Current before normalising.
            var status = AppDatabase.BiologicalAging.NormalizeStatus(Convert.ToString(row["Durum"]) ?? AppDatabase.BiologicalAging.Current);
            if (statusFilter != "-" && !string.Equals(status, statusFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The search runs against every column's text joined with spaces, so a keyword can
            // match any field of the lot.
            var rowText = string.Join(" ", table.Columns.Cast<DataColumn>().Select(x => Convert.ToString(row[x]) ?? ""));
            if (!AppDatabase.BiologicalAging.MatchesSearch(rowText, keyword))
            {
                continue;
            }

            var target = status switch
            {
                var x when statusFilter == "-" && (string.Equals(x, AppDatabase.BiologicalAging.Expired, StringComparison.OrdinalIgnoreCase) || string.Equals(x, AppDatabase.BiologicalAging.Used, StringComparison.OrdinalIgnoreCase)) => removed,
                _ => _lotTable
            };

            if (ReferenceEquals(target, _lotTable))
            {
                _lotTable.ImportRow(row);
            }
            else
            {
                removed.ImportRow(row);
            }
        }

        LotsListBox.ItemsSource = ToLotRows(_lotTable);
        LotsListBox.ItemTemplate = CreateLotTemplate();
        LotsListBox.DisplayMemberBinding = null;
        // Both counts come from this pass, so they reflect the active status and keyword filters.
        LotCountText.Text = $"{_lotTable.Rows.Count:N0} aktif lot | {removed.Rows.Count:N0} arşiv / dışarı çıkarılan kaydı gösteriliyor.";
    }

    /// <summary>
    /// All 14 columns are added by name only, which makes them string columns.
    /// </summary>
    private static DataTable CreateEmptyLotTable()
    {
        DataTable table = new();
        foreach (var column in new[] { "LotId", "UrunId", "UrunAdi", "OrganizmaAdi", "PartiNumarasi", "GirisTarihi", "SonKullanmaTarihi", "Miktar", "Birim", "DepoKonumu", "SaklamaDurumu", "Durum", "KalanGun", "Notlar" })
        {
            table.Columns.Add(column);
        }

        return table;
    }

    private void LoadProductContext()
    {
        var table = AppDatabase.BiologicalAging.GetLots();
        var context = new Dictionary<int, (int ProductId, string ProductName)>();
        foreach (DataRow row in table.Rows)
        {
            var lotId = Convert.ToInt32(row["LotId"]);
            // If a lot id appears twice, the last row wins.
            context[lotId] = (Convert.ToInt32(row["UrunId"]), Convert.ToString(row["UrunAdi"]) ?? "");
        }

        _productContext = context;
    }

    /// <summary>
    /// Fills the counter fields and builds three warning lines, one per line. The critical and
    /// expiring lines switch to a no-issue message when their count is zero.
    /// </summary>
    private void UpdateSummary()
    {
        var totals = AppDatabase.BiologicalAging.GetDashboardTotals();
        ActiveProductsText.Text = totals.ActiveProducts.ToString("N0");
        TotalLotsText.Text = totals.ActiveLots.ToString("N0");
        CriticalLotsText.Text = totals.CriticalLots.ToString("N0");
        ExpiringSoonText.Text = totals.ExpiringSoon.ToString("N0");
        TopUsedAgentText.Text = totals.TopUsedAgent;
        TopTargetPestText.Text = totals.TopTargetPest;

        List<string> warnings = [];
        warnings.Add(totals.CriticalLots > 0
            ? $"{totals.CriticalLots:N0} lot kritik veya süresi dolmuş durumda."
            : "Kritik lot bulunmuyor.");
        warnings.Add(totals.ExpiringSoon > 0
            ? $"{totals.ExpiringSoon:N0} lot 30 gün içinde süresi dolacak."
            : "Yaklaşan süre dolumu görünmüyor.");
        warnings.Add($"Toplam aktif ürün: {totals.ActiveProducts:N0}");

        WarningsText.Text = string.Join(Environment.NewLine, warnings);
    }

    /// <summary>
    /// Exports only the currently listed, filtered rows, not archived or hidden lots.
    /// </summary>
    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        await AppReportService.ExportTableAsync("Biyolojik Mücadele Ajanları", _lotTable, "biyolojik-mucadele-ajan-stok");
    }

    private void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        AppReportService.ExportTablePdf("Biyolojik Mücadele Ajanları", _lotTable, "biyolojik-mucadele-ajan-stok");
    }

    private void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        AppReportService.PrintTable("Biyolojik Mücadele Ajanları", _lotTable);
    }

    /// <summary>
    /// The lot list is reloaded before the summary so both use the current filter inputs.
    /// </summary>
    private void ApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        LoadLotTable();
        UpdateSummary();
    }

    /// <summary>
    /// Any value that is not an int, such as a cleared selection, empties the product form.
    /// </summary>
    private void ProductSelectBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressAvailableSelection)
        {
            return;
        }

        if (ProductSelectBox.SelectedValue is not int productId)
        {
            HidePopupPreview();
            ClearProductDetails();
            return;
        }

        HidePopupPreview();
        FillProductDetails(productId);
    }

    /// <summary>
    /// Saves the product form and reloads the screen focused on the returned id. Any exception from
    /// the save or the reload is shown as an error status, and the form keeps its input.
    /// </summary>
    private void SaveProduct_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        try
        {
            var productId = ProductSelectBox.SelectedValue as int?;
            var id = AppDatabase.BiologicalAging.SaveProduct(productId, ProductNameBox.Text, OrganismNameBox.Text, CategoryBox.SelectedItem?.ToString(), FormBox.SelectedItem?.ToString(), TargetPestBox.Text, StorageMinBox.Text, StorageMaxBox.Text, ShelfLifeBox.Text, SupplierBox.SelectedItem?.ToString(), ProductNotesBox.Text, ProductActiveBox.IsChecked == true);
            LoadWorkspace(id);
            // LoadWorkspace already set this value while suppression was on; here it is assigned
            // again after the flag is cleared.
            ProductSelectBox.SelectedValue = id;
            SetStatus("Ürün kaydı kaydedildi.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void NewProduct_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        ClearProductDetails();
    }

    /// <summary>
    /// Deletion needs a selected product and a confirmed dialog. When the view is not inside a
    /// Window, ConfirmAsync returns false and nothing is deleted.
    /// </summary>
    private async void DeleteProduct_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        if (ProductSelectBox.SelectedValue is not int productId)
        {
            SetStatus("Silmek için bir ürün seçin.", true);
            return;
        }

        if (!await ConfirmAsync("Seçili ürün silinsin mi?", "Seçili ürün ilişkili loglarla birlikte silinecek."))
        {
            return;
        }

        AppDatabase.BiologicalAging.DeleteProduct(productId);
        LoadWorkspace();
        SetStatus("Ürün kaydı silindi.");
    }

    /// <summary>
    /// Only edits from a focused text box hide the preview popup, so programmatic fills leave it
    /// open. The status preview is recomputed either way.
    /// </summary>
    private void LotForm_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox && textBox.IsFocused)
        {
            HidePopupPreview();
        }

        UpdateStatusPreview();
    }

    /// <summary>
    /// Changing the lot's product first resets the unit from the product's form, then refreshes the
    /// preview.
    /// </summary>
    private void LotProductBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        HidePopupPreview();
        ApplyProfileFromSelectedProduct();
        UpdateStatusPreview();
    }

    /// <summary>
    /// Clicking a listed lot syncs both product selectors, the product form and the lot form to
    /// that lot. When the selection is cleared, the method returns and the forms keep their values.
    /// </summary>
    private void LotsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        HidePopupPreview();

        if (LotsListBox.SelectedItem is not BiologicalAgentLotRow row)
        {
            return;
        }

        ProductSelectBox.SelectedValue = row.UrunId;
        ProductSelectBox.UpdateLayout();
        LotProductBox.SelectedItem = LotProductBox.ItemsSource.OfType<ProductOption>().FirstOrDefault(x => x.Id == row.UrunId);
        FillProductDetails(row.UrunId);
        FillLotDetailsFromRow(row);
    }

    /// <summary>
    /// After saving, the screen reloads around the lot's product, and the lot form is reloaded from
    /// the database by the new id.
    /// </summary>
    private void SaveLot_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        try
        {
            var lotId = AppDatabase.BiologicalAging.SaveLot(LotProductBox.SelectedItem as ProductOption, LotNumberBox.Text, EntryDateBox.Text, ExpiryDateBox.Text, LotQuantityBox.Text, LotUnitBox.SelectedItem?.ToString(), LotLocationBox.Text, LotStatusBox.Text, LotNotesBox.Text);
            LoadWorkspace(LotProductBox.SelectedValue as int?);
            LoadFilterComboBoxes();
            FillLotDetails(lotId);
            SetStatus("Lot kaydı kaydedildi.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Setting SelectedIndex to -1 reaches LotsListBox_SelectionChanged, which returns early.
    /// LoadProductSelectors without an argument keeps the current product selection.
    /// </summary>
    private void NewLot_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        LotsListBox.SelectedIndex = -1;
        LoadProductSelectors();
        ClearLotDetails();
    }

    /// <summary>
    /// The lot's product id is captured before deletion so the reload can keep that product
    /// selected.
    /// </summary>
    private async void DeleteLot_Click(object? sender, RoutedEventArgs e)
    {
        HidePopupPreview();
        if (GetSelectedLotRow() is not BiologicalAgentLotRow selected)
        {
            SetStatus("Silmek için bir lot seçin.", true);
            return;
        }

        if (!await ConfirmAsync("Seçili lot silinsin mi?", "Seçili lot ilişkili log kayıtlarıyla birlikte silinecek."))
        {
            return;
        }

        AppDatabase.BiologicalAging.DeleteLot(selected.LotId);
        LoadWorkspace(selected.UrunId);
        LoadFilterComboBoxes();
        ClearLotDetails();
        SetStatus("Lot kaydı silindi.");
    }

    /// <summary>
    /// Returns false without showing anything when the top level is not a Window.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message)
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window == null)
        {
            return false;
        }

        return await AppDialog.ConfirmAsync(window, title, message);
    }

    /// <summary>
    /// A missing product clears the form. The active box is checked only when the stored value's
    /// text is exactly "1".
    /// </summary>
    private void FillProductDetails(int productId)
    {
        var row = AppDatabase.BiologicalAging.GetProductById(productId);
        if (row == null)
        {
            ClearProductDetails();
            return;
        }

        ProductSelectBox.SelectedValue = productId;
        ProductNameBox.Text = row["UrunAdi"]?.ToString() ?? "";
        OrganismNameBox.Text = row["OrganizmaAdi"]?.ToString() ?? "";
        CategoryBox.SelectedItem = row["TurKategorisi"]?.ToString();
        FormBox.SelectedItem = row["Form"]?.ToString();
        TargetPestBox.Text = row["TargetPest"]?.ToString() ?? "";
        StorageMinBox.Text = FormatDouble(row["SakinlamaMin"]);
        StorageMaxBox.Text = FormatDouble(row["SakinlamaMax"]);
        ShelfLifeBox.Text = FormatInt(row["ShelfLifeDays"]);
        SupplierBox.SelectedItem = row["Tedarikci"]?.ToString();
        ProductNotesBox.Text = row["Notlar"]?.ToString() ?? "";
        ProductActiveBox.IsChecked = row["Aktif"]?.ToString() == "1";
    }

    /// <summary>
    /// Searches the full, unfiltered lot set, so a lot that is archived or hidden by the filters
    /// can still fill the form.
    /// </summary>
    private void FillLotDetails(int lotId)
    {
        var table = AppDatabase.BiologicalAging.GetLots();
        var row = table.Rows.Cast<DataRow>().FirstOrDefault(x => Convert.ToInt32(x["LotId"]) == lotId);
        if (row == null)
        {
            ClearLotDetails();
            return;
        }

        FillLotDetailsFromRow(ToLotRow(row));
    }

    /// <summary>
    /// Dates use yyyy-MM-dd in the invariant culture, the same format TryParseDate accepts, so the
    /// preview can parse them back. Quantity keeps up to two decimals, so 12.345 shows as 12.35 and
    /// 5 shows as 5.
    /// </summary>
    private void FillLotDetailsFromRow(BiologicalAgentLotRow row)
    {
        LotProductBox.SelectedItem = LotProductBox.ItemsSource.OfType<ProductOption>().FirstOrDefault(x => x.Id == row.UrunId);
        LotNumberBox.Text = row.PartiNumarasi;
        EntryDateBox.Text = row.GirisTarihi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        ExpiryDateBox.Text = row.SonKullanmaTarihi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        LotQuantityBox.Text = row.Miktar.ToString("0.##", CultureInfo.InvariantCulture);
        LotUnitBox.SelectedItem = row.Birim;
        LotLocationBox.Text = row.DepoKonumu;
        // UpdateStatusPreview below sets this field again from the form's text, using the quantity
        // parsed back from the box.
        LotStatusBox.Text = AppDatabase.BiologicalAging.DetermineStatus(row.GirisTarihi, row.SonKullanmaTarihi, row.Miktar);
        LotNotesBox.Text = row.Notlar;
        UpdateStatusPreview();
    }

    /// <summary>
    /// Leaves the form ready for a new product: no selected id, active checked by default, and no
    /// product chosen in the lot form.
    /// </summary>
    private void ClearProductDetails()
    {
        ProductSelectBox.SelectedValue = default;
        ProductNameBox.Text = "";
        OrganismNameBox.Text = "";
        CategoryBox.SelectedItem = null;
        FormBox.SelectedItem = null;
        TargetPestBox.Text = "";
        StorageMinBox.Text = "";
        StorageMaxBox.Text = "";
        ShelfLifeBox.Text = "";
        SupplierBox.SelectedItem = null;
        ProductNotesBox.Text = "";
        ProductActiveBox.IsChecked = true;
        LotProductBox.SelectedItem = null;
    }

    /// <summary>
    /// Does not touch LotProductBox, so a new lot stays on the current product. The unit returns to
    /// millilitres.
    /// </summary>
    private void ClearLotDetails()
    {
        LotNumberBox.Text = "";
        EntryDateBox.Text = "";
        ExpiryDateBox.Text = "";
        LotQuantityBox.Text = "";
        LotUnitBox.SelectedItem = AppDatabase.BiologicalAging.UnitMl;
        LotLocationBox.Text = "";
        LotStatusBox.Text = "";
        LotNotesBox.Text = "";
        RemainingDaysBox.Text = "";
    }

    /// <summary>
    /// With no product chosen, the unit is left unchanged. A product that cannot be found falls
    /// back to millilitres. Otherwise granule products use grams and every other form uses
    /// millilitres.
    /// </summary>
    private void ApplyProfileFromSelectedProduct()
    {
        if (LotProductBox.SelectedItem is not ProductOption option)
        {
            return;
        }

        var row = AppDatabase.BiologicalAging.GetProductById(option.Id);
        if (row == null)
        {
            LotUnitBox.SelectedItem = AppDatabase.BiologicalAging.UnitMl;
            return;
        }

        LotUnitBox.SelectedItem = row["Form"]?.ToString() switch
        {
            AppDatabase.BiologicalAging.FormGranule => AppDatabase.BiologicalAging.UnitGram,
            _ => AppDatabase.BiologicalAging.UnitMl
        };
    }

    /// <summary>
    /// Both dates must be exact yyyy-MM-dd, so a single-digit month makes the status and
    /// remaining-days fields blank. A quantity that cannot be parsed is passed as null.
    /// </summary>
    private void UpdateStatusPreview()
    {
        if (!TryParseDate(EntryDateBox.Text, out var entryDate) || !TryParseDate(ExpiryDateBox.Text, out var expiryDate))
        {
            LotStatusBox.Text = "";
            RemainingDaysBox.Text = "";
            return;
        }

        LotStatusBox.Text = AppDatabase.BiologicalAging.DetermineStatus(entryDate, expiryDate, ParseDouble(LotQuantityBox.Text, null));
        RemainingDaysBox.Text = AppDatabase.BiologicalAging.CalculateRemainingDays(expiryDate).ToString();
    }

    private BiologicalAgentLotRow? GetSelectedLotRow() => LotsListBox.SelectedItem as BiologicalAgentLotRow;

    /// <summary>
    /// Builds one list row as a 10-column grid with proportional widths. The first TextBlock has no
    /// column set, so it sits in column 0. Quantity and days use the current culture for display,
    /// unlike the invariant format in the lot form.
    /// </summary>
    private static FuncDataTemplate<BiologicalAgentLotRow> CreateLotTemplate() => new((row, _) =>
    {
        if (row is null)
        {
            return new Control();
        }

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.4*,1.2*,1.1*,1*,0.9*,1*,1*,1*,1.1*,1.2*"),
            Classes = { "row-card" },
            Margin = new Avalonia.Thickness(8)
        };

        grid.Children.Add(new TextBlock { Text = row.UrunAdi, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        var organismText = new TextBlock { Text = row.OrganizmaAdi, [Grid.ColumnProperty] = 1 };
        grid.Children.Add(organismText);
        var lotText = new TextBlock { Text = row.PartiNumarasi, [Grid.ColumnProperty] = 2 };
        grid.Children.Add(lotText);
        var quantityText = new TextBlock { Text = row.Miktar.ToString("0.##", CultureInfo.CurrentCulture), [Grid.ColumnProperty] = 3 };
        grid.Children.Add(quantityText);
        var unitText = new TextBlock { Text = row.Birim, [Grid.ColumnProperty] = 4 };
        grid.Children.Add(unitText);
        var expiryText = new TextBlock { Text = row.SonKullanmaTarihi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), [Grid.ColumnProperty] = 5 };
        grid.Children.Add(expiryText);
        var daysText = new TextBlock { Text = row.KalanGun.ToString("N0", CultureInfo.CurrentCulture), [Grid.ColumnProperty] = 6 };
        grid.Children.Add(daysText);
        // The status text also gets a style class chosen from the status value.
        var statusText = new TextBlock { Text = row.Durum, [Grid.ColumnProperty] = 7, Classes = { AppDatabase.BiologicalAging.GetStatusCssClass(row.Durum) }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        grid.Children.Add(statusText);
        var locationText = new TextBlock { Text = row.DepoKonumu, [Grid.ColumnProperty] = 8 };
        grid.Children.Add(locationText);
        var supplierText = new TextBlock { Text = row.Tedarikci, [Grid.ColumnProperty] = 9 };
        grid.Children.Add(supplierText);

        return grid;
    });

    /// <summary>
    /// LotId, UrunId, both dates, Miktar and KalanGun must hold convertible values; a DBNull in any
    /// of them makes Convert throw. The text columns fall back to an empty string.
    /// </summary>
    private static BiologicalAgentLotRow ToLotRow(DataRow row) => new(
        Convert.ToInt32(row["LotId"]),
        Convert.ToInt32(row["UrunId"]),
        Convert.ToString(row["UrunAdi"]) ?? "",
        Convert.ToString(row["OrganizmaAdi"]) ?? "",
        Convert.ToString(row["PartiNumarasi"]) ?? "",
        Convert.ToDateTime(row["GirisTarihi"], CultureInfo.InvariantCulture),
        Convert.ToDateTime(row["SonKullanmaTarihi"], CultureInfo.InvariantCulture),
        Convert.ToDouble(row["Miktar"], CultureInfo.InvariantCulture),
        Convert.ToString(row["Birim"]) ?? "",
        Convert.ToString(row["DepoKonumu"]) ?? "",
        Convert.ToString(row["SaklamaDurumu"]) ?? "",
        Convert.ToString(row["Durum"]) ?? "",
        Convert.ToInt32(row["KalanGun"]),
        Convert.ToString(row["Notlar"]) ?? ""
    );

    /// <summary>
    /// Builds all rows into a list once, so the ListBox gets a fixed collection instead of a lazy
    /// query.
    /// </summary>
    private static IEnumerable<BiologicalAgentLotRow> ToLotRows(DataTable table)
    {
        var rows = new List<BiologicalAgentLotRow>();
        foreach (DataRow row in table.Rows)
        {
            rows.Add(ToLotRow(row));
        }

        return rows;
    }

    /// <summary>
    /// The message reaches the user only when the view is hosted in MainWindow; otherwise it is not
    /// shown.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        HidePopupPreview();

        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is MainWindow mainWindow)
        {
            mainWindow.SetStatus(message, error);
        }
    }

    private void HidePopupPreview() => NavigationOverlayService.HideAll();

    /// <summary>
    /// A null or blank value fails the parse, and date is left as its default.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime date) => DateTime.TryParseExact(value?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Uses invariant parsing without thousands separators, so "1.5" gives 1.5 while "1,5" fails
    /// and returns fallback.
    /// </summary>
    private static double? ParseDouble(string? value, double? fallback) => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Null or DBNull gives an empty field; other values are shown with at most two decimals in the
    /// invariant culture.
    /// </summary>
    private static string FormatDouble(object value) => value is DBNull or null ? "" : Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or DBNull gives an empty field; other values are converted to int and formatted with
    /// the current culture.
    /// </summary>
    private static string FormatInt(object value) => value is DBNull or null ? "" : Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString();
}
