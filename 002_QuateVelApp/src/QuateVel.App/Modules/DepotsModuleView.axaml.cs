/*
 * Code-behind for a form that lists depot records, edits them and exports them. When the view is
 * attached, the list loads from the repository. Picking a row fills the form and stores its id in
 * _editingId, so the next save updates that record instead of inserting a new one. Saving,
 * deleting and the New button all end in ResetForm, which clears that id again. The Excel, PDF and
 * print handlers export whatever rows are currently bound to the list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class DepotsModuleView : UserControl
{
    /// <summary>
    /// Each view instance creates its own repository.
    /// </summary>
    readonly DepotsRepository _repo = new();
    /// <summary>
    /// Null means the form holds a new record. A value means the form is editing the row with that
    /// id. SelectionChanged sets it and ResetForm clears it.
    /// </summary>
    long? _editingId;

    public DepotsModuleView()
    {
        InitializeComponent();
        DepotTypeBox.SelectedIndex = 0; // "Standart"

        // Runs on every attach to the visual tree, so the list is reloaded each time the view is
        // shown again. The try/catch is needed because this async lambda is void-returning, so an
        // exception would otherwise escape unobserved; here it is shown as a message instead.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync($"Hata: {ex.Message}");
            }
        };
    }

    async Task ReloadAsync()
    {
        var items = await _repo.GetAllAsync();
        // Materialised into a list, so the export handlers later read a fixed snapshot from
        // ItemsSource.
        DepotsListBox.ItemsSource = items.ToList();
        DepotCountText.Text = items.Count == 0
            ? "Kayıt yok."
            : $"{items.Count} kayıt listeleniyor.";
    }

    /// <summary>
    /// Checks run in order: the name, then the three numbers, and only then the license (for
    /// inserts only). Any failure returns before the repository is touched.
    /// </summary>
    async void SaveDepot_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var name = DepotNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowMessageAsync("Depo adı boş olamaz.");
                return;
            }

            // Falls back to the default type when nothing is selected or the selected item has no
            // content.
            var type = (DepotTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Standart";

            // The || short-circuits, so parsing stops at the first invalid field. Blank fields are
            // not errors: they pass as null.
            if (!TryParseNullableDouble(TemperatureBox.Text, out var temperature)
                || !TryParseNullableDouble(HumidityBox.Text, out var humidity)
                || !TryParseNullableDouble(CapacityBox.Text, out var capacity))
            {
                await ShowMessageAsync("Sayısal alanlardan biri geçersiz.");
                return;
            }

            var location = LocationBox.Text?.Trim();
            var sectionCode = SectionCodeBox.Text?.Trim();
            var capacityUnit = CapacityUnitBox.Text?.Trim();
            var notes = NotesBox.Text?.Trim();
            // An indeterminate (null) checkbox counts as active.
            var active = ActiveBox.IsChecked ?? true;

            if (_editingId is null)
            {
                // Only new records are gated by the license check; updates skip it. A false result
                // ends the save with no message from this method.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                    return;

                await _repo.InsertAsync(name, type, temperature, humidity, location, sectionCode, capacity, capacityUnit, active, notes);
            }
            else
            {
                await _repo.UpdateAsync(_editingId.Value, name, type, temperature, humidity, location, sectionCode, capacity, capacityUnit, active, notes);
            }

            // The list is reloaded before the form is reset, so the saved row shows up even if the
            // reset is later changed.
            await ReloadAsync();
            ResetForm();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    void DepotsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Fires with a null selection when ResetForm or a reload clears the list, and returns
        // here, so the form and _editingId are left untouched.
        if (DepotsListBox.SelectedItem is not DepotRow row)
            return;

        _editingId = row.Id;
        DepotNameBox.Text = row.Ad;
        // When no item's text matches row.Tur, the combo box keeps its previous selection.
        SelectComboBoxItem(DepotTypeBox, row.Tur);
        TemperatureBox.Text = DisplayFormatter.InputNumber(row.Sicaklik);
        HumidityBox.Text = DisplayFormatter.InputNumber(row.Nem);
        LocationBox.Text = row.Konum ?? string.Empty;
        SectionCodeBox.Text = row.BolumKodu ?? string.Empty;
        CapacityBox.Text = DisplayFormatter.InputNumber(row.Kapasite);
        CapacityUnitBox.Text = row.KapasiteBirim ?? string.Empty;
        // The active flag is stored as a long, and only the value 1 ticks the box.
        ActiveBox.IsChecked = row.AktifMi == 1L;
        NotesBox.Text = row.Notlar ?? string.Empty;
    }

    void NewDepot_Click(object? sender, RoutedEventArgs e) => ResetForm();

    /// <summary>
    /// Deletes at once, without confirmation. The selection check sits outside the try, so only
    /// repository and reload errors reach the catch.
    /// </summary>
    async void DeleteDepot_Click(object? sender, RoutedEventArgs e)
    {
        if (DepotsListBox.SelectedItem is not DepotRow row)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seç.");
            return;
        }

        try
        {
            await _repo.DeleteAsync(row.Id);
            await ReloadAsync();
            // Clears _editingId so a later save cannot target the id that was just deleted.
            ResetForm();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    void ResetForm()
    {
        _editingId = null;
        DepotsListBox.SelectedItem = null;
        DepotNameBox.Text = string.Empty;
        DepotTypeBox.SelectedIndex = 0;
        TemperatureBox.Text = string.Empty;
        HumidityBox.Text = string.Empty;
        LocationBox.Text = string.Empty;
        SectionCodeBox.Text = string.Empty;
        CapacityBox.Text = string.Empty;
        CapacityUnitBox.Text = string.Empty;
        ActiveBox.IsChecked = true;
        NotesBox.Text = string.Empty;
    }

    /// <summary>
    /// Uses the owning window when the control is inside one; otherwise calls the overload that
    /// takes no owner.
    /// </summary>
    Task ShowMessageAsync(string message)
        => TopLevel.GetTopLevel(this) is Window window
            ? DialogService.ShowMessageAsync(window, "Bilgi", message)
            : DialogService.ShowMessageAsync("Bilgi", message);

    /// <summary>
    /// Returns true for blank input with a null value, and false only when non-blank text fails to
    /// parse. Commas become dots before parsing, so "12,5" gives 12.5, while "1.234,5" becomes
    /// "1.234.5" and fails.
    /// </summary>
    static bool TryParseNullableDouble(string? text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            value = v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Compares each item's content text with value and selects the first exact match. Items that
    /// are not ComboBoxItem are skipped.
    /// </summary>
    static void SelectComboBoxItem(ComboBox comboBox, string value)
    {
        for (var i = 0; i < comboBox.ItemCount; i++)
        {
            if (comboBox.Items[i] is ComboBoxItem item && item.Content?.ToString() == value)
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }
    }

    async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Exports the rows as last loaded, not a fresh query. Before the first load
            // ItemsSource is null, and an empty list is exported.
            var rows = DepotsListBox.ItemsSource?.Cast<DepotRow>().ToList()
                ?? new List<DepotRow>();
            // The file name carries a local timestamp down to the second. The success message
            // appears only when the service returns true; a false result shows nothing.
            if (await ExcelExportService.ExportAsync(this,
                $"depolar-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Depolar",
                rows,
                [
                new ExcelExportColumn<DepotRow>("Id", x => x.Id, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Ad", x => x.Ad),
                new ExcelExportColumn<DepotRow>("Tür", x => x.Tur),
                new ExcelExportColumn<DepotRow>("Sıcaklık", x => x.Sicaklik, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Nem", x => x.Nem, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Konum", x => x.Konum),
                new ExcelExportColumn<DepotRow>("Bölüm Kodu", x => x.BolumKodu),
                new ExcelExportColumn<DepotRow>("Kapasite", x => x.Kapasite, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Kapasite Birim", x => x.KapasiteBirim),
                new ExcelExportColumn<DepotRow>("Aktif", x => x.AktifMi == 1L ? "Evet" : "Hayır"),
                new ExcelExportColumn<DepotRow>("Notlar", x => x.Notlar),
                new ExcelExportColumn<DepotRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]))
            {
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Excel'e aktarma başarısız: {ex.Message}");
        }
    }

    async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = DepotsListBox.ItemsSource?.Cast<DepotRow>().ToList()
                ?? new List<DepotRow>();
            // Uses the same column set as the Excel export, but written out separately, so editing
            // one list does not change the other.
            if (await PdfExportService.ExportAsync(this,
                $"depolar-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Depolar Raporu",
                "Depolar",
                rows,
                [
                new ExcelExportColumn<DepotRow>("Id", x => x.Id, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Ad", x => x.Ad),
                new ExcelExportColumn<DepotRow>("Tür", x => x.Tur),
                new ExcelExportColumn<DepotRow>("Sıcaklık", x => x.Sicaklik, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Nem", x => x.Nem, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Konum", x => x.Konum),
                new ExcelExportColumn<DepotRow>("Bölüm Kodu", x => x.BolumKodu),
                new ExcelExportColumn<DepotRow>("Kapasite", x => x.Kapasite, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Kapasite Birim", x => x.KapasiteBirim),
                new ExcelExportColumn<DepotRow>("Aktif", x => x.AktifMi == 1L ? "Evet" : "Hayır"),
                new ExcelExportColumn<DepotRow>("Notlar", x => x.Notlar),
                new ExcelExportColumn<DepotRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]))
            {
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"PDF'e aktarma başarısız: {ex.Message}");
        }
    }

    async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = DepotsListBox.ItemsSource?.Cast<DepotRow>().ToList()
                ?? new List<DepotRow>();
            // Takes the same arguments as the PDF export but goes through PrintAsync. The message
            // tells the user a temporary PDF has opened for printing.
            if (await PdfExportService.PrintAsync(this,
                $"depolar-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Depolar Raporu",
                "Depolar",
                rows,
                [
                new ExcelExportColumn<DepotRow>("Id", x => x.Id, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Ad", x => x.Ad),
                new ExcelExportColumn<DepotRow>("Tür", x => x.Tur),
                new ExcelExportColumn<DepotRow>("Sıcaklık", x => x.Sicaklik, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Nem", x => x.Nem, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Konum", x => x.Konum),
                new ExcelExportColumn<DepotRow>("Bölüm Kodu", x => x.BolumKodu),
                new ExcelExportColumn<DepotRow>("Kapasite", x => x.Kapasite, ExcelValueKind.Number),
                new ExcelExportColumn<DepotRow>("Kapasite Birim", x => x.KapasiteBirim),
                new ExcelExportColumn<DepotRow>("Aktif", x => x.AktifMi == 1L ? "Evet" : "Hayır"),
                new ExcelExportColumn<DepotRow>("Notlar", x => x.Notlar),
                new ExcelExportColumn<DepotRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]))
            {
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Yazdırma başarısız: {ex.Message}");
        }
    }
}
