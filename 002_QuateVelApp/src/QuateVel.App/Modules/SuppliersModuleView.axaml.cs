/*
 * Lists, filters, creates, edits, deletes and exports supplier records through one form and list.
 * The `_editingId` field holds the form's mode. It is null when the next save inserts a record,
 * and it holds a row's id after that row is selected, so the save updates it instead.
 * `ReloadAsync` is the one refresh path, called on attach, search typing, the favorites toggle,
 * save and delete. The three export handlers read whatever the list currently shows. Every async
 * void handler catches its own exceptions and reports them through `ShowMessageAsync`, which
 * attaches the dialog to the hosting window when there is one.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.App.Controls;
using QuateVel.Data;
using System.Linq;
using System.Collections.Generic;

namespace QuateVel.App.Modules;

public partial class SuppliersModuleView : UserControl
{
    /// <summary>
    /// One repository instance serves every query and write this view makes.
    /// </summary>
    private readonly SuppliersRepository _repo = new();
    /// <summary>
    /// Null means new-record mode. The selection handler sets it, and `ResetForm` clears it.
    /// </summary>
    private long? _editingId;

    public SuppliersModuleView()
    {
        InitializeComponent();
        // Starting at index 0 gives `SupplierTypeBox` a selected item before the first save.
        // `ResetForm` restores the same default.
        SupplierTypeBox.SelectedIndex = 0;
        // Loading waits until the control is attached to the visual tree, and the event runs again
        // on each re-attach. The try/catch is needed because an exception thrown in this async
        // lambda would otherwise go unobserved by any caller.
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
        // `IsChecked` is a nullable bool, so comparing with true treats an unset (null) state as
        // "show all". The search text is passed as it is, which may be null.
        var rows = await _repo.GetAllAsync(SupplierSearchBox.Text, FavoritesOnlyBox.IsChecked == true);
        // `ToList` gives the list its own collection, which the export handlers later cast back to
        // `SupplierRow`.
        SuppliersListBox.ItemsSource = rows.ToList();
        // Zero rows shows the empty message; for example, 3 rows shows "3 kayit listeleniyor.".
        SupplierCountText.Text = rows.Count == 0 ? "Kayit yok." : $"{rows.Count} kayit listeleniyor.";
    }

    private async void SaveSupplier_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Trimming comes before the check, so a name of only spaces is rejected like an empty
            // one.
            var name = SupplierNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowMessageAsync("Ad bos olamaz.");
                return;
            }

            // Falls back to "Diger" when no item is selected or the item has no content.
            var type = (SupplierTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Diger";
            var favorite = FavoriteBox.IsChecked == true;
            // An empty box yields "" after trimming, while a null Text stays null, and both values
            // are passed to the repository unchanged.
            var phone = PhoneBox.Text?.Trim();
            var email = EmailBox.Text?.Trim();
            var address = AddressBox.Text?.Trim();
            var notes = SupplierNotesBox.Text?.Trim();

            // The save chooses between insert and update from `_editingId` alone.
            if (_editingId is null)
            {
                // Only inserts go through the license check; updating an existing record never
                // calls it. When the check returns false, nothing is saved and the form keeps its
                // contents.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                await _repo.InsertAsync(name, type, favorite, phone, email, address, notes);
            }
            else
            {
                await _repo.UpdateAsync(_editingId.Value, name, type, favorite, phone, email, address, notes);
            }

            // Resetting first ends edit mode and clears the selection, so the reloaded list starts
            // with nothing selected and the next save inserts.
            ResetForm();
            await ReloadAsync();
            await ShowMessageAsync("Kayit basarili.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    private void SuppliersListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting the selection to null, as `ResetForm` does, raises this event too; this guard
        // keeps that from touching the form.
        if (SuppliersListBox.SelectedItem is not SupplierRow row)
        {
            return;
        }

        _editingId = row.Id;
        SupplierNameBox.Text = row.Ad;
        PhoneBox.Text = row.Telefon ?? string.Empty;
        EmailBox.Text = row.Eposta ?? string.Empty;
        AddressBox.Text = row.Adres ?? string.Empty;
        SupplierNotesBox.Text = row.Notlar ?? string.Empty;
        // The favorite flag is stored as an integer, and only the value 1 counts as favorite.
        FavoriteBox.IsChecked = row.FavoriMi == 1;
        EditModeText.Text = $"Duzenleme modu: #{row.Id}";

        // Matches the stored type against each item's content by exact ordinal comparison. If no
        // item matches, the combo keeps whatever selection it already had.
        for (var i = 0; i < SupplierTypeBox.ItemCount; i++)
        {
            if (SupplierTypeBox.Items[i] is ComboBoxItem item && string.Equals(item.Content?.ToString(), row.Tur, StringComparison.Ordinal))
            {
                SupplierTypeBox.SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Clearing the form also clears `_editingId`, which is what makes the next save an insert.
    /// </summary>
    private void NewSupplier_Click(object? sender, RoutedEventArgs e) => ResetForm();

    private async void DeleteSupplier_Click(object? sender, RoutedEventArgs e)
    {
        // Deletion acts on the list's current selection, not on `_editingId`.
        if (SuppliersListBox.SelectedItem is not SupplierRow row)
        {
            await ShowMessageAsync("Silmek icin listeden bir kayit sec.");
            return;
        }

        try
        {
            await _repo.DeleteAsync(row.Id);
            // The form is cleared after the delete so `_editingId` can no longer point at the
            // removed row.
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
        // This is the only place besides the selection handler that changes the save mode.
        _editingId = null;
        SuppliersListBox.SelectedItem = null;
        SupplierNameBox.Text = string.Empty;
        PhoneBox.Text = string.Empty;
        EmailBox.Text = string.Empty;
        AddressBox.Text = string.Empty;
        SupplierNotesBox.Text = string.Empty;
        FavoriteBox.IsChecked = false;
        SupplierTypeBox.SelectedIndex = 0;
        EditModeText.Text = string.Empty;
    }

    /// <summary>
    /// Each text change runs a full repository query with the current filters.
    /// </summary>
    private async void SupplierSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    private async void FavoritesOnlyBox_Changed(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Exports the rows currently shown, so the search and favorites filters apply. Before
            // the first load `ItemsSource` is null and an empty list is exported.
            var rows = SuppliersListBox.ItemsSource?.Cast<SupplierRow>().ToList() ?? new List<SupplierRow>();
            // The file name carries a local timestamp in yyyyMMdd-HHmmss form. The success message
            // appears only when the service returns true.
            if (await ExcelExportService.ExportAsync(
                    this,
                    $"tedarikciler-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                    "Tedarikçiler",
                    rows,
                    [
                        new ExcelExportColumn<SupplierRow>("Id", x => x.Id, ExcelValueKind.Number),
                        new ExcelExportColumn<SupplierRow>("Favori", x => x.FavoriMi == 1 ? "Evet" : "Hayır", ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Ad", x => x.Ad, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Tür", x => x.Tur, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Telefon", x => x.Telefon, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("E-posta", x => x.Eposta, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Adres", x => x.Adres, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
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
            var rows = SuppliersListBox.ItemsSource?.Cast<SupplierRow>().ToList() ?? new List<SupplierRow>();
            // The PDF export reuses the same nine `ExcelExportColumn` definitions as the Excel
            // export and adds a report title ahead of the sheet name.
            if (await PdfExportService.ExportAsync(
                    this,
                    $"tedarikciler-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                    "Tedarikçiler Raporu",
                    "Tedarikçiler",
                    rows,
                    [
                        new ExcelExportColumn<SupplierRow>("Id", x => x.Id, ExcelValueKind.Number),
                        new ExcelExportColumn<SupplierRow>("Favori", x => x.FavoriMi == 1 ? "Evet" : "Hayır", ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Ad", x => x.Ad, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Tür", x => x.Tur, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Telefon", x => x.Telefon, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("E-posta", x => x.Eposta, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Adres", x => x.Adres, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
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

    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = SuppliersListBox.ItemsSource?.Cast<SupplierRow>().ToList() ?? new List<SupplierRow>();
            // Takes the same arguments as the PDF export, but goes through `PrintAsync`. As the
            // success message says, the user picks the printer from the opened PDF viewer.
            if (await PdfExportService.PrintAsync(
                    this,
                    $"tedarikciler-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                    "Tedarikçiler Raporu",
                    "Tedarikçiler",
                    rows,
                    [
                        new ExcelExportColumn<SupplierRow>("Id", x => x.Id, ExcelValueKind.Number),
                        new ExcelExportColumn<SupplierRow>("Favori", x => x.FavoriMi == 1 ? "Evet" : "Hayır", ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Ad", x => x.Ad, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Tür", x => x.Tur, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Telefon", x => x.Telefon, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("E-posta", x => x.Eposta, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Adres", x => x.Adres, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
                        new ExcelExportColumn<SupplierRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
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

    private Task ShowMessageAsync(string message)
    {
        // The top level is null when the control is detached, and it may not be a `Window`. In
        // either case the dialog is shown without an owner.
        var owner = TopLevel.GetTopLevel(this) as Window;
        return owner is null ? DialogService.ShowMessageAsync("Bilgi", message) : DialogService.ShowMessageAsync(owner, "Bilgi", message);
    }
}
