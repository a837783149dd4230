/*
 * Manages biological agent products and their stock lots: a product form for creating or editing
 * products, a lot form filled from a filterable lot list, and a summary panel with warnings. When
 * the view is attached to the visual tree it loads suppliers, products, lots and the summary in
 * that order. Product rows are cached in _productRows so that choosing a product can fill the form
 * without another query. _editingProductId decides whether saving inserts or updates. After a
 * save, everything is reloaded and the saved product is selected again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class BiologicalAgentsModuleView : UserControl
{
    public const string ModuleTitle = "Biyolojik Ajanlar";
    private const string ReportTitle = "Biyolojik Ajanlar Raporu";
    private const string ReportSectionTitle = "Biyolojik Ajan Lotları";
    private const string FileNamePrefix = "biyolojik-ajanlar";

    /// <summary>
    /// Each view instance creates its own repositories.
    /// </summary>
    private readonly BiologicalAgentsRepository _repository = new();
    private readonly SuppliersRepository _suppliersRepository = new();
    /// <summary>
    /// Holds the rows from the last LoadProductsAsync call. _productOptions is built from these
    /// same rows, and the product selection handler looks rows up here by id.
    /// </summary>
    private IReadOnlyList<BiologicalAgentProductRow> _productRows = [];
    private IReadOnlyList<ProductOption> _productOptions = [];
    private IReadOnlyList<SupplierOption> _supplierOptions = [];
    /// <summary>
    /// Null means the next product save inserts a new record after a license check. Otherwise the
    /// save updates this id. The value is set whenever the product selection handler loads a row.
    /// </summary>
    private long? _editingProductId;
    /// <summary>
    /// Holds the id of the lot whose values were last copied into the lot form from the lot list.
    /// </summary>
    private long? _editingLotId;

    /// <summary>
    /// The entry date defaults to today and the expiry date to 30 days later. Loading waits for
    /// AttachedToVisualTree, so data is reloaded each time the control is attached again.
    /// </summary>
    public BiologicalAgentsModuleView()
    {
        InitializeComponent();
        PopulateStaticCombos();
        EntryDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        ExpiryDateBox.Text = DisplayFormatter.InputDate(DateTime.Today.AddDays(30));
        ProductActiveBox.IsChecked = true;
        AttachedToVisualTree += async (_, _) => await SafeLoadAsync();
    }

    /// <summary>
    /// Each combo selects its first option. Later reads of SelectedItem, such as the status filter
    /// in LoadLotsAsync, then find a value instead of null.
    /// </summary>
    private void PopulateStaticCombos()
    {
        CategoryBox.ItemsSource = CategoryOptions;
        CategoryBox.SelectedIndex = 0;
        FormBox.ItemsSource = FormOptions;
        FormBox.SelectedIndex = 0;
        LotUnitBox.ItemsSource = UnitOptions;
        LotUnitBox.SelectedIndex = 0;
        StatusFilterBox.ItemsSource = StatusOptions;
        StatusFilterBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The caller is an async void event lambda, so any load failure is caught here and shown as a
    /// message instead of escaping the handler.
    /// </summary>
    private async Task SafeLoadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Biyolojik ajanlar yüklenemedi: " + exception.Message);
        }
    }

    /// <summary>
    /// Suppliers load first because filling the product form looks up _supplierOptions. Derived lot
    /// fields are updated last, once LotProductBox has its items.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadSuppliersAsync();
        await LoadProductsAsync();
        await LoadLotsAsync();
        await LoadSummaryAsync();
        UpdateLotDerivedFields();
    }

    /// <summary>
    /// The previous selection is kept by id. If it is gone or nothing was selected, the first
    /// supplier is chosen, or index -1 when the list is empty. For example, a selected supplier
    /// with id 7 stays selected only if id 7 is still returned.
    /// </summary>
    private async Task LoadSuppliersAsync()
    {
        var rows = await _suppliersRepository.GetLookupAsync(null, true, false);
        _supplierOptions = rows.Select(x => new SupplierOption(x.Id, x.Ad + " (" + x.Tur + ")")).ToList();
        var selectedId = (SupplierBox.SelectedItem as SupplierOption)?.Id;
        SupplierBox.ItemsSource = _supplierOptions;
        SupplierBox.SelectedItem = _supplierOptions.FirstOrDefault(x => x.Id == selectedId);
        if (SupplierBox.SelectedItem is null)
        {
            SupplierBox.SelectedIndex = _supplierOptions.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// The label is "UrunAdi (OrganizmaAdi)" when the organism name is not blank, and just UrunAdi
    /// otherwise. AktifMi == 1 marks a product as active.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _productRows = await _repository.GetProductsAsync(false);
        _productOptions = _productRows
            .Select(x => new ProductOption(
                x.Id,
                string.IsNullOrWhiteSpace(x.OrganizmaAdi) ? x.UrunAdi : x.UrunAdi + " (" + x.OrganizmaAdi + ")",
                x.TavsiyeRafOmruGun,
                x.AktifMi == 1))
            .ToList();

        var selectedProductId = (ProductSelectBox.SelectedItem as ProductOption)?.Id;
        ProductSelectBox.ItemsSource = _productOptions;
        ProductSelectBox.SelectedItem = _productOptions.FirstOrDefault(x => x.Id == selectedProductId);
        if (ProductSelectBox.SelectedItem is null)
        {
            ProductSelectBox.SelectedIndex = _productOptions.Count > 0 ? 0 : -1;
        }

        // The lot product box lists only active products. A previously chosen product that is now
        // inactive falls back to the first active one.
        var activeLotProducts = _productOptions.Where(x => x.AktifMi).ToList();
        var selectedLotProductId = (LotProductBox.SelectedItem as ProductOption)?.Id;
        LotProductBox.ItemsSource = activeLotProducts;
        LotProductBox.SelectedItem = activeLotProducts.FirstOrDefault(x => x.Id == selectedLotProductId);
        if (LotProductBox.SelectedItem is null)
        {
            LotProductBox.SelectedIndex = activeLotProducts.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// reselectId, when given, restores the list selection after the rows are replaced. The search
    /// text and status filter are passed straight to the repository.
    /// </summary>
    private async Task LoadLotsAsync(long? reselectId = null)
    {
        var status = (StatusFilterBox.SelectedItem as OptionItem)?.Value;
        var rows = await _repository.GetLotsAsync(SearchFilterBox.Text, status, true);
        LotsListBox.ItemsSource = rows.ToList();
        LotCountText.Text = rows.Count == 0 ? "Kayıt yok." : $"{rows.Count} kayıt listeleniyor.";
        if (reselectId.HasValue)
        {
            LotsListBox.SelectedItem = rows.FirstOrDefault(x => x.Id == reselectId.Value);
        }
    }

    /// <summary>
    /// The summary and the warning lot list are queried separately. The lot list uses null search
    /// and status, so the warnings ignore the filter boxes.
    /// </summary>
    private async Task LoadSummaryAsync()
    {
        var summary = await _repository.GetSummaryAsync();
        var lotsForWarnings = await _repository.GetLotsAsync(null, null, true);

        ActiveProductsText.Text = summary.ToplamAktifUrun.ToString(TrCulture);
        TotalLotsText.Text = summary.ToplamLotSayisi.ToString(TrCulture);
        // Shows the critical count first and the expired count second, e.g. "2 / 1".
        CriticalLotsText.Text = $"{summary.KritikLotSayisi} / {summary.SuresiGecmisLotSayisi}";
        ExpiringSoonText.Text = summary.YaklasanSonKullanmaSayisi.ToString(TrCulture);
        TopUsedAgentText.Text = summary.EnCokKullanilanAjan;
        TopTargetPestText.Text = summary.EnCokHedeflenenZararli;

        var warningLines = new List<string>();
        if (summary.SuresiGecmisLotSayisi > 0)
        {
            warningLines.Add($"{summary.SuresiGecmisLotSayisi} lotun son kullanma tarihi geçti.");
        }

        if (summary.KritikLotSayisi > 0)
        {
            warningLines.Add($"{summary.KritikLotSayisi} lot kritik raf ömrü seviyesinde.");
        }

        // A lot counts here only if 0 < Miktar <= 1. For example, 0.5 is included, while 0 and 1.5
        // are not. At most three lot numbers are listed.
        var criticalStock = lotsForWarnings.Where(x => x.Miktar > 0 && x.Miktar <= 1).Select(x => x.PartiNo).Take(3).ToList();
        if (criticalStock.Count > 0)
        {
            warningLines.Add("Kritik stok: " + string.Join(", ", criticalStock));
        }

        // The panel always shows at least one line, so an empty result shows an all-clear message.
        if (warningLines.Count == 0)
        {
            warningLines.Add("Şu an kritik biyolojik ajan uyarısı yok.");
        }

        WarningsText.Text = string.Join(Environment.NewLine, warningLines);
    }

    /// <summary>
    /// Reloads only the lots and the summary using the current filters. Products and suppliers are
    /// left as they are.
    /// </summary>
    private async void ApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await LoadLotsAsync();
            await LoadSummaryAsync();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Biyolojik ajanlar yüklenemedi: " + exception.Message);
        }
    }

    /// <summary>
    /// Copies the cached row into the product form and marks it as the record being edited.
    /// Category and form fall back to the first option when the stored value is not in the list.
    /// </summary>
    private void ProductSelectBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ProductSelectBox.SelectedItem is not ProductOption option)
        {
            return;
        }

        var row = _productRows.FirstOrDefault(x => x.Id == option.Id);
        if (row is null)
        {
            return;
        }

        _editingProductId = row.Id;
        ProductNameBox.Text = row.UrunAdi;
        OrganismNameBox.Text = row.OrganizmaAdi ?? string.Empty;
        CategoryBox.SelectedItem = CategoryOptions.FirstOrDefault(x => x.Value == row.TurKategorisi) ?? CategoryOptions[0];
        FormBox.SelectedItem = FormOptions.FirstOrDefault(x => x.Value == row.Form) ?? FormOptions[0];
        TargetPestBox.Text = row.HedefZararli ?? string.Empty;
        StorageMinBox.Text = DisplayFormatter.InputNumber(row.SaklamaSicakligiMin, 2);
        StorageMaxBox.Text = DisplayFormatter.InputNumber(row.SaklamaSicakligiMax, 2);
        ShelfLifeBox.Text = row.TavsiyeRafOmruGun?.ToString(TrCulture) ?? string.Empty;
        // A supplier that is missing from the lookup leaves no supplier selected, so a later save
        // passes a null supplier id.
        SupplierBox.SelectedItem = _supplierOptions.FirstOrDefault(x => x.Id == row.TedarikciId);
        ProductNotesBox.Text = row.Notlar ?? string.Empty;
        ProductActiveBox.IsChecked = row.AktifMi == 1;
    }

    private async void SaveProduct_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var productName = ProductNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(productName))
            {
                await ShowMessageAsync("Ürün adı boş olamaz.");
                return;
            }

            // Validation stops at the first invalid field and shows its message. Nothing is saved
            // in that case.
            if (!TryParseNullableDouble(StorageMinBox.Text, out var storageMin) ||
                !TryParseNullableDouble(StorageMaxBox.Text, out var storageMax))
            {
                await ShowMessageAsync("Saklama sıcaklığı alanlarından biri geçersiz.");
                return;
            }

            // With a null shelf life, the lifted comparison shelfLife < 0 is false, so an empty
            // value passes and only negative numbers are rejected.
            if (!TryParseNullableInt(ShelfLifeBox.Text, out var shelfLife) || shelfLife < 0)
            {
                await ShowMessageAsync("Tavsiye raf ömrü gün değeri geçersiz.");
                return;
            }

            var category = (CategoryBox.SelectedItem as OptionItem)?.Value ?? CategoryOptions[0].Value;
            var form = (FormBox.SelectedItem as OptionItem)?.Value ?? FormOptions[0].Value;
            var supplierId = (SupplierBox.SelectedItem as SupplierOption)?.Id;
            // An indeterminate checkbox (null) is treated as active.
            var active = ProductActiveBox.IsChecked ?? true;

            long savedId;
            // Only inserts go through the license feature check. Updates to an existing product
            // skip it.
            if (_editingProductId is null)
            {
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                savedId = await _repository.InsertProductAsync(
                    productName,
                    OrganismNameBox.Text,
                    category,
                    TargetPestBox.Text,
                    form,
                    storageMin,
                    storageMax,
                    shelfLife,
                    supplierId,
                    ProductNotesBox.Text,
                    active);
            }
            else
            {
                savedId = _editingProductId.Value;
                await _repository.UpdateProductAsync(
                    savedId,
                    productName,
                    OrganismNameBox.Text,
                    category,
                    TargetPestBox.Text,
                    form,
                    storageMin,
                    storageMax,
                    shelfLife,
                    supplierId,
                    ProductNotesBox.Text,
                    active);
            }

            // Lots and the summary are reloaded too, because the lot list and warnings show
            // product data. The saved id is then selected again, which also covers a newly
            // inserted product.
            await LoadProductsAsync();
            await LoadLotsAsync();
            await LoadSummaryAsync();
            ProductSelectBox.SelectedItem = _productOptions.FirstOrDefault(x => x.Id == savedId);
            await ShowMessageAsync("Ürün kaydı başarıyla kaydedildi.");
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Ürün kaydı kaydedilemedi: " + exception.Message);
        }
    }

    /// <summary>
    /// Derived lot fields are recalculated whenever the lot product or any lot text field changes.
    /// </summary>
    private void LotProductBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateLotDerivedFields();
    }

    private void LotForm_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateLotDerivedFields();
    }

    /// <summary>
    /// Copies the chosen lot into the lot form. The product is looked up only among the active
    /// products in LotProductBox, so a lot of an inactive product leaves that box empty.
    /// </summary>
    private void LotsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LotsListBox.SelectedItem is not BiologicalAgentLotRow row)
        {
            return;
        }

        _editingLotId = row.Id;
        var products = LotProductBox.ItemsSource as IEnumerable<ProductOption> ?? [];
        LotProductBox.SelectedItem = products.ToList().FirstOrDefault(x => x.Id == row.UrunId);
        LotNumberBox.Text = row.PartiNo;
        EntryDateBox.Text = DisplayFormatter.InputDate(row.GirisTarihi);
        ExpiryDateBox.Text = DisplayFormatter.InputDate(row.SonKullanmaTarihi);
        LotQuantityBox.Text = DisplayFormatter.InputNumber(row.Miktar, 2);
        // The stored unit may match either the option label or its value, and falls back to the
        // first unit when neither matches.
        LotUnitBox.SelectedItem = UnitOptions.FirstOrDefault(x => x.Label == row.Birim || x.Value == row.Birim) ?? UnitOptions[0];
        LotLocationBox.Text = row.DepoKonumu ?? string.Empty;
        LotStatusBox.Text = row.SaklamaDurumu ?? string.Empty;
        // The remaining day count is taken from the row as it is, not recalculated from the dates
        // in the form.
        RemainingDaysBox.Text = row.KalanGun.ToString(TrCulture);
        LotNotesBox.Text = row.Notlar ?? string.Empty;
    }
}
