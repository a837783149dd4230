/*
 * Lists, creates, edits and deletes area records through an AreasRepository, and exports the
 * listed rows to Excel, to PDF or to a temporary PDF for printing. One form serves both create and
 * edit. Selecting a list row copies it into the form and stores its Id in _editingId; saving then
 * inserts when that Id is null and updates otherwise. ResetForm clears the form and the Id, and
 * ReloadAsync refills the list after each change. The export handlers read whatever rows the list
 * last loaded, and every handler shows its errors in a message dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class AreasModuleView : UserControl
{
    /// <summary>
    /// Null means the form is in create mode. It is set from the selected row and cleared by
    /// ResetForm.
    /// </summary>
    private long? _editingId;
    private readonly AreasRepository _repo = new();

    public AreasModuleView()
    {
        InitializeComponent();
        TypeBox.SelectedIndex = 0;

        // Loading starts when the control joins the visual tree, so it runs again each time the
        // view is re-attached. A failed load shows a message instead of leaving the handler.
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

    private async Task ReloadAsync()
    {
        var items = await _repo.GetAllAsync();
        // The export handlers later cast this ItemsSource back to AreaRow.
        AreasListBox.ItemsSource = items.ToList();
        AreaCountText.Text = items.Count == 0
            ? "Kayıt yok."
            : $"{items.Count} kayıt listeleniyor.";
    }

    private async void SaveArea_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = NameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowMessageAsync("Ad boş olamaz.");
                return;
            }

            // Falls back to "Sera" when no item is selected or its content is null.
            var type = (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Sera";
            var location = LocationBox.Text?.Trim();
            var notes = NotesBox.Text?.Trim();
            var sizeText = SizeBox.Text?.Trim();

            // Size is optional. Empty text stays null, and so does text that fails to parse, with
            // no message. For example, "12,5" becomes "12.5" and parses to 12.5, but "1,234.5"
            // becomes "1.234.5", fails, and is saved as null.
            double? size = null;
            if (!string.IsNullOrWhiteSpace(sizeText) &&
                double.TryParse(sizeText.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var s))
            {
                size = s;
            }

            // Only new records go through the license check, and editing skips it. A refusal ends
            // the save here without this method's success or error message.
            if (_editingId is null && !await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
            {
                return;
            }

            if (_editingId is null)
            {
                await _repo.InsertAsync(name, type, location, size, notes);
            }
            else
            {
                await _repo.UpdateAsync(_editingId.Value, name, type, location, size, notes);
            }

            // Clearing the form before reloading makes the next save an insert unless a row is
            // picked again.
            ResetForm();
            await ReloadAsync();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    private void AreasListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection exits here. This is why ResetForm setting SelectedItem to null does
        // not refill the form.
        if (AreasListBox.SelectedItem is not AreaRow row) return;

        _editingId = row.Id;
        NameBox.Text = row.Ad;
        LocationBox.Text = row.Konum ?? string.Empty;
        SizeBox.Text = DisplayFormatter.InputNumber(row.Metrekare, 2);
        NotesBox.Text = row.Notlar ?? string.Empty;

        // Matches the stored type by exact ordinal text. If nothing matches, TypeBox keeps its
        // previous selection.
        for (var i = 0; i < TypeBox.ItemCount; i++)
        {
            if (TypeBox.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), row.Tur, StringComparison.Ordinal))
            {
                TypeBox.SelectedIndex = i;
                break;
            }
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deletes the selected row at once; this method asks for no confirmation.
        if (AreasListBox.SelectedItem is not AreaRow row)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seç.");
            return;
        }

        try
        {
            await _repo.DeleteAsync(row.Id);
            ResetForm();
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    private void ResetForm()
    {
        _editingId = null;
        AreasListBox.SelectedItem = null;
        NameBox.Text = string.Empty;
        LocationBox.Text = string.Empty;
        SizeBox.Text = string.Empty;
        NotesBox.Text = string.Empty;
        TypeBox.SelectedIndex = 0;
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the rows from the last ReloadAsync rather than querying again. A null
            // ItemsSource gives an empty list.
            var rows = AreasListBox.ItemsSource?.Cast<AreaRow>().ToList() ?? [];
            if (await ExcelExportService.ExportAsync(
                    this,
                    $"alanlar-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                    "Alanlar",
                    rows,
                    [
                    new ExcelExportColumn<AreaRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<AreaRow>("Ad", x => x.Ad, ExcelValueKind.Text),
                    new ExcelExportColumn<AreaRow>("Tür", x => x.Tur, ExcelValueKind.Text),
                    new ExcelExportColumn<AreaRow>("Konum", x => x.Konum, ExcelValueKind.Text),
                    new ExcelExportColumn<AreaRow>("Metrekare", x => x.Metrekare, ExcelValueKind.Number),
                    new ExcelExportColumn<AreaRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                    new ExcelExportColumn<AreaRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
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

    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = AreasListBox.ItemsSource?.Cast<AreaRow>().ToList() ?? [];
            // The name joins a local timestamp with the first 6 of the 32 hex digits of a new
            // Guid, so two exports in the same second still get different names.
            var path = $"alanlar-raporu-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.pdf";
            if (await PdfExportService.ExportAreasReportAsync(this, rows, path))
            {
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"PDF'e aktarma başarısız: {ex.Message}");
        }
    }

    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = AreasListBox.ItemsSource?.Cast<AreaRow>().ToList() ?? [];
            // The success message appears only when the service returns true. A false result shows
            // nothing.
            if (await PdfExportService.PrintAreasReportAsync(this, rows))
            {
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Yazdırma başarısız: {ex.Message}");
        }
    }

    private Task ShowMessageAsync(string message)
    {
        // Dialogs are owned by the containing Window when there is one. Otherwise the unowned
        // overload is used.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            return DialogService.ShowMessageAsync(owner, "Bilgi", message);
        }

        return DialogService.ShowMessageAsync("Bilgi", message);
    }
}
