/*
 * Provides a form and list for managing production batches: it shows the filtered batch list,
 * fills the form from a selected row, and saves, deletes or exports records through the
 * repositories. Loading runs when the control is attached: areas first, then the list, then a
 * generated party number for the empty form. `_editingId` holds the shared state. It is null while
 * the form describes a new batch and holds the selected row's id after a list selection. Save,
 * delete and "new" all end with ResetForm followed by EnsureGeneratedPartyNoAsync. Reset empties
 * the party number box, so the next number is generated into it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuateVel.App.Modules;

public partial class ProductionBatchesModuleView : UserControl
{
    private readonly ProductionBatchesRepository _repo = new();
    private readonly AreasRepository _areasRepository = new();
    private IReadOnlyList<AreaOption> _areaOptions = Array.Empty<AreaOption>();
    /// <summary>
    /// Null means Save inserts a new batch; a value means Save updates that id. Only list selection
    /// sets it, and only ResetForm clears it.
    /// </summary>
    private long? _editingId;

    public ProductionBatchesModuleView()
    {
        InitializeComponent();
        // These defaults match the ones ResetForm restores, including the status box starting on
        // its second item rather than the first.
        SourceTypeFilterBox.SelectedIndex = 0;
        StatusFilterBox.SelectedIndex = 0;
        SourceTypeBox.SelectedIndex = 0;
        StatusBox.SelectedIndex = 1;
        UnitBox.SelectedIndex = 0;
        StartDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);

        // The handler runs each time the control is attached to the visual tree, so reattaching
        // reloads areas, the list and the party number. Errors are shown as a message instead of
        // escaping the async lambda.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("Hata: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// Areas load first so `_areaOptions` is filled before any list selection maps a row's AlanId
    /// back to an area. The party number comes last and uses whatever product name and start date
    /// the form holds at that point.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadAreasAsync();
        await ReloadAsync();
        await EnsureGeneratedPartyNoAsync();
    }

    private async Task LoadAreasAsync()
    {
        var rows = await _areasRepository.GetLookupAsync();
        // Each area is shown as name plus type. For example, Id 3 with Ad "North" and Tur "Field"
        // appears as "North (Field)". The record's ToString supplies that text to the combo box.
        _areaOptions = rows.Select(x => new AreaOption(x.Id, $"{x.Ad} ({x.Tur})")).ToList();
        AreaBox.ItemsSource = _areaOptions;
        // With no areas the box is left without a selection, and a later save then sends a null
        // area id.
        AreaBox.SelectedIndex = _areaOptions.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Passes the search text and the text of the two filter combo boxes. An unselected filter
    /// yields null.
    /// </summary>
    private async Task ReloadAsync()
    {
        var rows = await _repo.GetAllAsync(
            SearchBox.Text,
            GetSelectedComboBoxContent(SourceTypeFilterBox),
            GetSelectedComboBoxContent(StatusFilterBox));

        // The copied list becomes the ItemsSource. The export and print handlers read it back, so
        // reports contain the rows from the last reload, not filter edits that have not yet been
        // applied.
        ProductionBatchesListBox.ItemsSource = rows.ToList();
        BatchCountText.Text = rows.Count == 0
            ? "Kayıt yok."
            : $"{rows.Count} kayıt listeleniyor.";
    }

    private async Task EnsureGeneratedPartyNoAsync()
    {
        // Fills the box only when it is blank, so a typed or loaded party number is never
        // overwritten here. An unparsable start date is passed as null.
        if (string.IsNullOrWhiteSpace(PartyNoBox.Text))
            PartyNoBox.Text = await _repo.GenerateNextPartyNoAsync(ProductNameBox.Text, ParseDate(StartDateBox.Text));
    }

    private async void ApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private async void GeneratePartyNo_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike EnsureGeneratedPartyNoAsync, this always replaces the box's contents, including a
        // number loaded from a selected row.
        PartyNoBox.Text = await _repo.GenerateNextPartyNoAsync(ProductNameBox.Text, ParseDate(StartDateBox.Text));
    }

    private async void SaveBatch_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var partyNo = PartyNoBox.Text?.Trim();
            var startDate = StartDateBox.Text?.Trim();
            var productName = ProductNameBox.Text?.Trim();
            var varietyName = VarietyNameBox.Text?.Trim();
            var sourceType = GetSelectedComboBoxContent(SourceTypeBox);
            var status = GetSelectedComboBoxContent(StatusBox);
            var unit = GetSelectedComboBoxContent(UnitBox);
            var notes = NotesBox.Text?.Trim();

            // Checks run in this order, and the first failure shows its message and stops without
            // saving.
            if (string.IsNullOrWhiteSpace(partyNo))
            {
                await ShowMessageAsync("Parti No boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(startDate))
            {
                await ShowMessageAsync("Başlangıç tarihi boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(productName))
            {
                await ShowMessageAsync("Ürün adı boş olamaz.");
                return;
            }

            // GetSelectedComboBoxContent returns null when nothing is selected, so an empty combo
            // box fails this check.
            if (string.IsNullOrWhiteSpace(sourceType) || string.IsNullOrWhiteSpace(status) || string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Kaynak türü, durum ve birim seçimi zorunludur.");
                return;
            }

            // The quantity is optional. A blank box stays null, while non-blank text must parse
            // after commas become dots; for example, "12,5" becomes "12.5", which parses as 12.5.
            double? initialQuantity = null;
            if (!string.IsNullOrWhiteSpace(InitialQuantityBox.Text))
            {
                if (!double.TryParse(NormalizeNumber(InitialQuantityBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedInitialQuantity))
                {
                    await ShowMessageAsync("Geçerli bir başlangıç miktarı gir.");
                    return;
                }

                initialQuantity = parsedInitialQuantity;
            }

            // Null when no area is selected or the selection is not an AreaOption.
            long? areaId = (AreaBox.SelectedItem as AreaOption)?.Id;

            if (_editingId is null)
            {
                // The license check applies only to new records. When it returns false, the save
                // stops with no message from this method.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                    return;

                await _repo.InsertAsync(partyNo, startDate, productName, varietyName, sourceType, areaId, status, initialQuantity, unit, notes);
            }
            else
            {
                await _repo.UpdateAsync(_editingId.Value, partyNo, startDate, productName, varietyName, sourceType, areaId, status, initialQuantity, unit, notes);
            }

            // The list is reloaded before the reset, and the reset clears the selection and
            // `_editingId`. The party number is generated only after the reset has emptied its
            // box.
            await ReloadAsync();
            ResetForm();
            await EnsureGeneratedPartyNoAsync();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private void ProductionBatchesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // ResetForm and list reloads can set the selection to null. That case returns here,
        // leaving the form and `_editingId` untouched.
        if (ProductionBatchesListBox.SelectedItem is not ProductionBatchRow row)
            return;

        _editingId = row.Id;
        PartyNoBox.Text = row.PartiNo;
        // The start date and quantity go through the same formatter the form uses for input. The
        // quantity is formatted with two as the decimal argument.
        StartDateBox.Text = DisplayFormatter.InputDate(row.BaslangicTarihi);
        ProductNameBox.Text = row.UrunAdi;
        VarietyNameBox.Text = row.CesitAdi ?? string.Empty;
        InitialQuantityBox.Text = DisplayFormatter.InputNumber(row.BaslangicMiktari, 2);
        NotesBox.Text = row.Notlar ?? string.Empty;
        SelectComboBoxItem(SourceTypeBox, row.KaynakTuru);
        SelectComboBoxItem(StatusBox, row.Durum);
        // A row with no unit selects "Adet". SelectComboBoxItem leaves the current selection
        // unchanged when no item's text matches.
        SelectComboBoxItem(UnitBox, row.Birim ?? "Adet");
        // With no matching option, or a null AlanId, the area box is cleared, and a later save
        // then stores a null area id.
        AreaBox.SelectedItem = _areaOptions.FirstOrDefault(x => x.Id == row.AlanId);
    }

    private async void NewBatch_Click(object? sender, RoutedEventArgs e)
    {
        ResetForm();
        await EnsureGeneratedPartyNoAsync();
    }

    private async void DeleteBatch_Click(object? sender, RoutedEventArgs e)
    {
        // Deletion acts on the list's current selection rather than `_editingId`.
        if (ProductionBatchesListBox.SelectedItem is not ProductionBatchRow row)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seç.");
            return;
        }

        try
        {
            await _repo.DeleteAsync(row.Id);
            await ReloadAsync();
            // After deleting, the form returns to create mode and gets a fresh party number.
            ResetForm();
            await EnsureGeneratedPartyNoAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the rows currently bound to the list, or an empty list if nothing has been
            // bound yet.
            var rows = ProductionBatchesListBox.ItemsSource?.Cast<ProductionBatchRow>().ToList() ?? [];
            // The file name carries a timestamp from local time, for example
            // "uretim-partileri-20240105-143000.xlsx". The same twelve columns are built again in
            // the PDF and print handlers.
            var exported = await ExcelExportService.ExportAsync(
                this,
                $"uretim-partileri-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Üretim Partileri",
                rows,
                [
                    new ExcelExportColumn<ProductionBatchRow>("Parti No", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Ürün", x => x.UrunAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Çeşit", x => x.CesitAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kaynak", x => x.KaynakTuru, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Tarihi", x => x.BaslangicTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionBatchRow>("Durum", x => x.Durum, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Miktarı", x => x.BaslangicMiktari, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kalan Miktar", x => x.KalanMiktar, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            // When the service returns false, no message is shown.
            if (exported)
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Excel'e aktarma başarısız: " + ex.Message);
        }
    }

    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The PDF export takes the same rows and columns as the Excel export, plus a report
            // title ahead of the sheet title.
            var rows = ProductionBatchesListBox.ItemsSource?.Cast<ProductionBatchRow>().ToList() ?? [];
            var exported = await PdfExportService.ExportAsync(
                this,
                $"uretim-partileri-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Partileri Raporu",
                "Üretim Partileri",
                rows,
                [
                    new ExcelExportColumn<ProductionBatchRow>("Parti No", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Ürün", x => x.UrunAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Çeşit", x => x.CesitAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kaynak", x => x.KaynakTuru, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Tarihi", x => x.BaslangicTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionBatchRow>("Durum", x => x.Durum, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Miktarı", x => x.BaslangicMiktari, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kalan Miktar", x => x.KalanMiktar, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            if (exported)
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("PDF'e aktarma başarısız: " + ex.Message);
        }
    }

    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = ProductionBatchesListBox.ItemsSource?.Cast<ProductionBatchRow>().ToList() ?? [];
            // PrintAsync builds the PDF like ExportAsync. A true result is reported to the user as
            // a temporary PDF having been opened for printing.
            var opened = await PdfExportService.PrintAsync(
                this,
                $"uretim-partileri-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Partileri Raporu",
                "Üretim Partileri",
                rows,
                [
                    new ExcelExportColumn<ProductionBatchRow>("Parti No", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Ürün", x => x.UrunAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Çeşit", x => x.CesitAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kaynak", x => x.KaynakTuru, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Tarihi", x => x.BaslangicTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionBatchRow>("Durum", x => x.Durum, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Başlangıç Miktarı", x => x.BaslangicMiktari, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Kalan Miktar", x => x.KalanMiktar, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionBatchRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionBatchRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            if (opened)
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Yazdırma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Setting SelectedItem to null raises SelectionChanged, which returns early for a null item,
    /// so it does not refill the fields being cleared here.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        ProductionBatchesListBox.SelectedItem = null;
        PartyNoBox.Text = string.Empty;
        StartDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        ProductNameBox.Text = string.Empty;
        VarietyNameBox.Text = string.Empty;
        SourceTypeBox.SelectedIndex = 0;
        AreaBox.SelectedIndex = _areaOptions.Count > 0 ? 0 : -1;
        StatusBox.SelectedIndex = 1;
        InitialQuantityBox.Text = string.Empty;
        UnitBox.SelectedIndex = 0;
        NotesBox.Text = string.Empty;
    }

    private Task ShowMessageAsync(string message)
    {
        // Dialogs are owned by the hosting window when the control sits in a Window. Otherwise the
        // overload without an owner is used.
        if (TopLevel.GetTopLevel(this) is Window owner)
            return DialogService.ShowMessageAsync(owner, "Bilgi", message);

        return DialogService.ShowMessageAsync("Bilgi", message);
    }

    /// <summary>
    /// Only commas are changed to dots, so text that already uses a dot as the decimal separator is
    /// passed through unchanged.
    /// </summary>
    private static string NormalizeNumber(string? value) => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Parses with the current culture and returns null on failure instead of throwing.
    /// </summary>
    private static DateTime? ParseDate(string? value) => DateTime.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// Returns text only for ComboBoxItem entries with content. Any other item, or no selection,
    /// gives null.
    /// </summary>
    private static string? GetSelectedComboBoxContent(ComboBox comboBox) => (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();

    /// <summary>
    /// Matching is ordinal and case-sensitive on the item's content text, and the first match wins.
    /// </summary>
    private static void SelectComboBoxItem(ComboBox comboBox, string value)
    {
        for (var index = 0; index < comboBox.ItemCount; index++)
        {
            if (comboBox.Items[index] is ComboBoxItem item && string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal))
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// SelectedItem is assigned instances taken from `_areaOptions`, so selection finds the same
    /// record objects the combo box is bound to.
    /// </summary>
    private sealed record AreaOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
