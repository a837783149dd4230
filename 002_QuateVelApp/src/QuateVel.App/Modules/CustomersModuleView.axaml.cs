/*
 * Shows a searchable list of customer records in an Avalonia view, with a form to create, edit and
 * soft-delete them and actions that export the listed rows to Excel or PDF or open them for
 * printing. The list is reloaded from the repository when the control is attached, when the search
 * text or active-only filter changes, and after each save or delete. Selecting a row fills the
 * form and sets _editingId, which decides whether saving inserts or updates; ResetForm clears it
 * again. Saving checks for a required company name, then a license only for new records, then a
 * duplicate-name rule that escalates to an override checkbox.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Controls;
using QuateVel.Data;
using QuateVel.App.Services;

namespace QuateVel.App.Modules;

public partial class CustomersModuleView : UserControl
{
    /// <summary>
    /// Single repository instance that serves every read and write in this view.
    /// </summary>
    private readonly CustomersRepository _repo = new();
    /// <summary>
    /// Null means the form holds a new record. It is set when a list row is selected and cleared by
    /// ResetForm.
    /// </summary>
    private long? _editingId;
    /// <summary>
    /// Counts duplicate-name warnings in a row. It goes back to 0 when no duplicate is found or the
    /// form is reset.
    /// </summary>
    private int _duplicateWarningCount;

    public CustomersModuleView()
    {
        InitializeComponent();
        // Runs on every attach to the visual tree, so re-attaching reloads the list. Errors are
        // caught here because nothing awaits this async handler.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("Hata: " + ex.Message);
            }
        };
    }

    private async Task ReloadAsync()
    {
        // IsChecked is a nullable bool, so an indeterminate checkbox counts as false. The search
        // text is passed as is, including null.
        var rows = await _repo.GetAllAsync(SearchBox.Text, ActiveOnlyBox.IsChecked == true);
        // The export handlers later cast ItemsSource back to CustomerRow, so this source must hold
        // only CustomerRow items.
        CustomersListBox.ItemsSource = rows.ToList();
        // For example, 3 rows give "3 kayit listeleniyor.".
        CustomerCountText.Text = rows.Count == 0 ? "Kayit yok." : $"{rows.Count} kayit listeleniyor.";
    }

    private async void SaveCustomer_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var firma = CompanyNameBox.Text?.Trim();
            // A null, empty or whitespace-only name stops the save before any license or duplicate
            // check runs.
            if (string.IsNullOrWhiteSpace(firma))
            {
                await ShowMessageAsync("Firma adı zorunludur.");
                return;
            }
            // The license check applies only to inserts, so editing an existing record skips it.
            if (_editingId is null && !await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                return;

            // The duplicate check runs for both inserts and updates and may show a message before
            // returning false.
            if (!await ValidateDuplicateCompanyNameAsync(firma))
                return;

            // Optional fields are trimmed. A null Text stays null and reaches the repository as
            // null.
            var yetkili = AuthorizedPersonBox.Text?.Trim();
            var telefon = PhoneBox.Text?.Trim();
            var telefon2 = Phone2Box.Text?.Trim();
            var eposta = EmailBox.Text?.Trim();
            var adres = AddressBox.Text?.Trim();
            var il = CityBox.Text?.Trim();
            var ilce = DistrictBox.Text?.Trim();
            var vergiNo = TaxNumberBox.Text?.Trim();
            var vergiDairesi = TaxOfficeBox.Text?.Trim();
            var notlar = NotesBox.Text?.Trim();
            var aktif = IsActiveBox.IsChecked == true;

            if (_editingId is null)
                await _repo.InsertAsync(firma, yetkili, telefon, telefon2, eposta, adres, il, ilce, vergiNo, vergiDairesi, notlar, aktif);
            else
                await _repo.UpdateAsync(_editingId.Value, firma, yetkili, telefon, telefon2, eposta, adres, il, ilce, vergiNo, vergiDairesi, notlar, aktif);

            // Resetting first clears _editingId, so the next save is an insert. Clearing the
            // selection fires SelectionChanged, which returns early.
            ResetForm();
            await ReloadAsync();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private void CustomersListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for example from ResetForm, leaves the form and _editingId
        // unchanged.
        if (CustomersListBox.SelectedItem is not CustomerRow row)
            return;

        // Selecting a row does not reset _duplicateWarningCount or the override checkbox.
        _editingId = row.Id;
        CompanyNameBox.Text = row.FirmaAdi;
        AuthorizedPersonBox.Text = row.YetkiliKisi ?? string.Empty;
        PhoneBox.Text = row.Telefon ?? string.Empty;
        Phone2Box.Text = row.Telefon2 ?? string.Empty;
        EmailBox.Text = row.Eposta ?? string.Empty;
        AddressBox.Text = row.Adres ?? string.Empty;
        CityBox.Text = row.Il ?? string.Empty;
        DistrictBox.Text = row.Ilce ?? string.Empty;
        TaxNumberBox.Text = row.VergiNo ?? string.Empty;
        TaxOfficeBox.Text = row.VergiDairesi ?? string.Empty;
        NotesBox.Text = row.Notlar ?? string.Empty;
        // AktifMi is stored as an integer, and only 1 counts as active.
        IsActiveBox.IsChecked = row.AktifMi == 1;
        EditModeText.Text = $"Duzenleme modu: #{row.Id}";
    }

    private void NewCustomer_Click(object? sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private async void DeleteCustomer_Click(object? sender, RoutedEventArgs e)
    {
        // Deletion uses the current list selection, not _editingId.
        if (CustomersListBox.SelectedItem is not CustomerRow row)
        {
            await ShowMessageAsync("Silmek icin listeden bir kayit sec.");
            return;
        }

        try
        {
            // No confirmation is asked before this call. The form and list are refreshed only if
            // the call succeeds.
            await _repo.SoftDeleteAsync(row.Id);
            ResetForm();
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private void ResetForm()
    {
        // Returns the form to new-record state: active is checked by default, and the duplicate
        // override is hidden and unchecked.
        _editingId = null;
        _duplicateWarningCount = 0;
        CustomersListBox.SelectedItem = null;
        CompanyNameBox.Text = string.Empty;
        AuthorizedPersonBox.Text = string.Empty;
        PhoneBox.Text = string.Empty;
        Phone2Box.Text = string.Empty;
        EmailBox.Text = string.Empty;
        AddressBox.Text = string.Empty;
        CityBox.Text = string.Empty;
        DistrictBox.Text = string.Empty;
        TaxNumberBox.Text = string.Empty;
        TaxOfficeBox.Text = string.Empty;
        NotesBox.Text = string.Empty;
        IsActiveBox.IsChecked = true;
        DuplicateOverrideBox.IsVisible = false;
        DuplicateOverrideBox.IsChecked = false;
        EditModeText.Text = string.Empty;
    }

    private async void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            // Reloads on every text change, so each keystroke queries the repository.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private async void ActiveOnlyBox_Changed(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Handles both checking and unchecking the filter.
            await ReloadAsync();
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
            // Exports exactly the filtered rows currently listed, not a fresh query. If nothing
            // was loaded, the list is empty.
            var rows = CustomersListBox.ItemsSource?.Cast<CustomerRow>().ToList() ?? [];

            // The file name embeds the local time to the second. When the service returns false,
            // no message is shown.
            var ok = await ExcelExportService.ExportAsync(
                this,
                $"musteriler-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Müşteriler",
                rows,
                [
                    new ExcelExportColumn<CustomerRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<CustomerRow>("Firma", x => x.FirmaAdi),
                    new ExcelExportColumn<CustomerRow>("Yetkili", x => x.YetkiliKisi),
                    new ExcelExportColumn<CustomerRow>("Telefon", x => x.Telefon),
                    new ExcelExportColumn<CustomerRow>("Telefon 2", x => x.Telefon2),
                    new ExcelExportColumn<CustomerRow>("E-posta", x => x.Eposta),
                    new ExcelExportColumn<CustomerRow>("İl", x => x.Il),
                    new ExcelExportColumn<CustomerRow>("İlçe", x => x.Ilce),
                    new ExcelExportColumn<CustomerRow>("Vergi No", x => x.VergiNo),
                    new ExcelExportColumn<CustomerRow>("Vergi Dairesi", x => x.VergiDairesi),
                    new ExcelExportColumn<CustomerRow>("Aktif", x => x.AktifMi == 1 ? "Evet" : "Hayır"),
                    new ExcelExportColumn<CustomerRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            if (ok)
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
            var rows = CustomersListBox.ItemsSource?.Cast<CustomerRow>().ToList() ?? [];

            // Uses the same column definitions as the Excel export, with an added report title.
            var ok = await PdfExportService.ExportAsync(
                this,
                $"musteriler-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Müşteriler Raporu",
                "Müşteriler",
                rows,
                [
                    new ExcelExportColumn<CustomerRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<CustomerRow>("Firma", x => x.FirmaAdi),
                    new ExcelExportColumn<CustomerRow>("Yetkili", x => x.YetkiliKisi),
                    new ExcelExportColumn<CustomerRow>("Telefon", x => x.Telefon),
                    new ExcelExportColumn<CustomerRow>("Telefon 2", x => x.Telefon2),
                    new ExcelExportColumn<CustomerRow>("E-posta", x => x.Eposta),
                    new ExcelExportColumn<CustomerRow>("İl", x => x.Il),
                    new ExcelExportColumn<CustomerRow>("İlçe", x => x.Ilce),
                    new ExcelExportColumn<CustomerRow>("Vergi No", x => x.VergiNo),
                    new ExcelExportColumn<CustomerRow>("Vergi Dairesi", x => x.VergiDairesi),
                    new ExcelExportColumn<CustomerRow>("Aktif", x => x.AktifMi == 1 ? "Evet" : "Hayır"),
                    new ExcelExportColumn<CustomerRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            if (ok)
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
            var rows = CustomersListBox.ItemsSource?.Cast<CustomerRow>().ToList() ?? [];

            // Builds the same report as the PDF export but hands it to the print path instead of
            // saving it.
            var ok = await PdfExportService.PrintAsync(
                this,
                $"musteriler-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Müşteriler Raporu",
                "Müşteriler",
                rows,
                [
                    new ExcelExportColumn<CustomerRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<CustomerRow>("Firma", x => x.FirmaAdi),
                    new ExcelExportColumn<CustomerRow>("Yetkili", x => x.YetkiliKisi),
                    new ExcelExportColumn<CustomerRow>("Telefon", x => x.Telefon),
                    new ExcelExportColumn<CustomerRow>("Telefon 2", x => x.Telefon2),
                    new ExcelExportColumn<CustomerRow>("E-posta", x => x.Eposta),
                    new ExcelExportColumn<CustomerRow>("İl", x => x.Il),
                    new ExcelExportColumn<CustomerRow>("İlçe", x => x.Ilce),
                    new ExcelExportColumn<CustomerRow>("Vergi No", x => x.VergiNo),
                    new ExcelExportColumn<CustomerRow>("Vergi Dairesi", x => x.VergiDairesi),
                    new ExcelExportColumn<CustomerRow>("Aktif", x => x.AktifMi == 1 ? "Evet" : "Hayır"),
                    new ExcelExportColumn<CustomerRow>("Oluşturma Tarihi", x => x.OlusturmaTarihi, ExcelValueKind.DateTime)
                ]);

            if (ok)
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Yazdırma başarısız: " + ex.Message);
        }
    }

    private Task ShowMessageAsync(string message)
    {
        // Uses the owning Window when the control sits in one. Otherwise, for example before
        // attachment, it uses the ownerless dialog overload.
        return TopLevel.GetTopLevel(this) is Window owner
            ? DialogService.ShowMessageAsync(owner, "Bilgi", message)
            : DialogService.ShowMessageAsync("Bilgi", message);
    }

    private async Task<bool> ValidateDuplicateCompanyNameAsync(string companyName)
    {
        // Loads every customer, inactive ones included, so a duplicate is found whatever its
        // active state.
        var existingRows = await _repo.GetAllAsync(activeOnly: false);
        var normalized = TurkishTextNormalizer.NormalizeCompanyName(companyName);
        // The row being edited is excluded. When _editingId is null, comparing a long with null is
        // never equal, so every row is considered.
        var duplicate = existingRows.FirstOrDefault(x =>
            x.Id != _editingId &&
            TurkishTextNormalizer.NormalizeCompanyName(x.FirmaAdi) == normalized);

        if (duplicate is null)
        {
            _duplicateWarningCount = 0;
            DuplicateOverrideBox.IsVisible = false;
            return true;
        }

        // The override matters only once a duplicate exists. Passing here leaves the counter and
        // checkbox visibility as they are.
        if (DuplicateOverrideBox.IsChecked == true)
            return true;

        // First blocked save: the count becomes 1, the box stays hidden and the user is asked to
        // check the name. Second: the count becomes 2 and the box appears. A third save with the
        // box checked returns true above.
        _duplicateWarningCount++;
        DuplicateOverrideBox.IsVisible = _duplicateWarningCount >= 2;

        var message = _duplicateWarningCount >= 2
            ? "Benzer firma kaydı bulundu. Devam etmek istiyorsanız onay kutusunu işaretleyip tekrar kaydedin."
            : "Benzer firma kaydı bulundu. Lütfen firma adını kontrol edip tekrar deneyin.";

        await ShowMessageAsync(message);
        return false;
    }

    /// <summary>
    /// Any edit to the company name unchecks the override, so a changed name must be confirmed
    /// again.
    /// </summary>
    private void CompanyNameBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (DuplicateOverrideBox.IsChecked == true)
            DuplicateOverrideBox.IsChecked = false;
    }
}
