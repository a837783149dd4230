/*
 * Handles the lot and report side of the biological agents module view. Button handlers validate
 * form text, write products and lots through _repository, then reload the lists and summary.
 * Export and print handlers take the rows currently bound to LotsListBox and pass them, with one
 * shared column set, to the Excel or PDF services. _editingProductId and _editingLotId are the
 * shared state: a null lot id makes a save insert and a set one makes it update, and the reset
 * helpers clear both. Derived fields turn the expiry date and the product's recommended shelf life
 * into remaining days and a status label.
 */
using System;
using System.Collections.Generic;
using QuateVel.App.Services;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class BiologicalAgentsModuleView
{
    /// <summary>
    /// Used both to format stored dates as dd.MM.yyyy and as the first culture tried when parsing
    /// dates and integers.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    // ─── Button handlers ──────────────────────────────────────────────────────

    private void NewProduct_Click(object? sender, RoutedEventArgs e)
    {
        ResetProductForm();
    }

    private async void DeleteProduct_Click(object? sender, RoutedEventArgs e)
    {
        // Only a product loaded into the form, which sets _editingProductId, can be deleted.
        if (_editingProductId is null)
        {
            await ShowMessageAsync("Silmek için tanımlı bir ürün seçin.");
            return;
        }

        try
        {
            await _repository.SoftDeleteProductAsync(_editingProductId.Value);
            // The form is reset before reloading, which clears _editingProductId so a second click
            // cannot soft-delete the same record again.
            ResetProductForm();
            await LoadProductsAsync();
            await LoadLotsAsync();
            await LoadSummaryAsync();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Ürün kaydı silinemedi: " + exception.Message);
        }
    }

    private async void SaveLot_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Each check shows its own message and returns before any repository call, so a failed
            // check leaves nothing half-saved.
            if (LotProductBox.SelectedItem is not ProductOption product)
            {
                await ShowMessageAsync("Lot için önce bir ürün seçin.");
                return;
            }

            var lotNumber = LotNumberBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                await ShowMessageAsync("Parti no boş olamaz.");
                return;
            }

            // The || short-circuits, so ExpiryDateBox is not parsed when the entry date already
            // fails; either failure gives the same message.
            if (!TryParseDate(EntryDateBox.Text, out var entryDate) ||
                !TryParseDate(ExpiryDateBox.Text, out var expiryDate))
            {
                await ShowMessageAsync("Geçerli giriş ve son kullanma tarihi girin.");
                return;
            }

            // Only the .Date parts are compared, so an expiry on the entry day itself is accepted.
            if (expiryDate.Date < entryDate.Date)
            {
                await ShowMessageAsync("Son kullanma tarihi giriş tarihinden önce olamaz.");
                return;
            }

            // The text is normalised first, so "1.234,5" becomes "1234.5" before the invariant
            // parse; zero, negative and unparseable quantities are all rejected here.
            if (!double.TryParse(NormalizeNumber(LotQuantityBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
            {
                await ShowMessageAsync("Miktar sıfırdan büyük olmalıdır.");
                return;
            }

            // The stored unit is the option's Label, for example "Şişe" rather than its key
            // "Sise".
            var unit = (LotUnitBox.SelectedItem as OptionItem)?.Label ?? string.Empty;
            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim boş olamaz.");
                return;
            }

            long savedId;
            if (_editingLotId is null)
            {
                // The licence check guards only new lots; editing an existing lot skips it, and a
                // failed check returns without any message from this handler.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma)) return;
                savedId = await _repository.InsertLotAsync(
                    product.Id,
                    lotNumber,
                    entryDate.ToString("dd.MM.yyyy", TrCulture),
                    expiryDate.ToString("dd.MM.yyyy", TrCulture),
                    quantity,
                    unit,
                    LotLocationBox.Text,
                    LotNotesBox.Text);
            }
            else
            {
                // An update keeps the existing id, so the reload below receives the same id that
                // an insert would have returned.
                savedId = _editingLotId.Value;
                await _repository.UpdateLotAsync(
                    savedId,
                    product.Id,
                    lotNumber,
                    entryDate.ToString("dd.MM.yyyy", TrCulture),
                    expiryDate.ToString("dd.MM.yyyy", TrCulture),
                    quantity,
                    unit,
                    LotLocationBox.Text,
                    LotNotesBox.Text);
            }

            await LoadLotsAsync(savedId);
            await LoadSummaryAsync();
            await ShowMessageAsync("Lot kaydı başarıyla kaydedildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Lot kaydı kaydedilemedi: " + ex.Message);
        }
    }

    private void NewLot_Click(object? sender, RoutedEventArgs e)
    {
        ResetLotForm();
    }

    private async void DeleteLot_Click(object? sender, RoutedEventArgs e)
    {
        if (_editingLotId is null)
        {
            await ShowMessageAsync("Silmek için listeden bir lot seçin.");
            return;
        }

        try
        {
            await _repository.SoftDeleteLotAsync(_editingLotId.Value);
            ResetLotForm();
            await LoadLotsAsync();
            await LoadSummaryAsync();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Lot kaydı silinemedi: " + exception.Message);
        }
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Exports whatever rows the list currently holds, so a filtered list exports only the
            // filtered rows; a null ItemsSource exports an empty list. An item of another type
            // makes Cast throw, which the catch turns into a message.
            var rows = LotsListBox.ItemsSource?.Cast<BiologicalAgentLotRow>().ToList() ?? new List<BiologicalAgentLotRow>();
            var exported = await ExcelExportService.ExportAsync(
                this,
                $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                ModuleTitle,
                rows,
                BuildExportColumns());
            // The success message appears only when the service returns true; on false the handler
            // says nothing.
            if (exported)
            {
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
            }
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
            var rows = LotsListBox.ItemsSource?.Cast<BiologicalAgentLotRow>().ToList() ?? new List<BiologicalAgentLotRow>();
            var exported = await PdfExportService.ExportAsync(
                this,
                $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                ReportTitle,
                ReportSectionTitle,
                rows,
                BuildExportColumns());
            if (exported)
            {
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
            }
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
            var rows = LotsListBox.ItemsSource?.Cast<BiologicalAgentLotRow>().ToList() ?? new List<BiologicalAgentLotRow>();
            // Printing uses the PDF service with the same title, section and columns as the PDF
            // export.
            var printed = await PdfExportService.PrintAsync(
                this,
                $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                ReportTitle,
                ReportSectionTitle,
                rows,
                BuildExportColumns());
            if (printed)
            {
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Yazdırma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// One column set serves Excel, PDF and print, so a change here alters all three outputs. The
    /// two date columns and the two numeric columns carry an ExcelValueKind; the rest use the
    /// default kind.
    /// </summary>
    private IReadOnlyList<ExcelExportColumn<BiologicalAgentLotRow>> BuildExportColumns() =>
    [
        new("Ürün Adı", x => x.UrunAdi),
        new("Organizma", x => x.OrganizmaAdi),
        new("Tür Kategorisi", x => x.TurKategorisi),
        new("Hedef Zararlı", x => x.HedefZararli),
        new("Parti No", x => x.PartiNo),
        new("Giriş Tarihi", x => x.GirisTarihi, ExcelValueKind.Date),
        new("Son Kullanma Tarihi", x => x.SonKullanmaTarihi, ExcelValueKind.Date),
        new("Miktar", x => x.Miktar, ExcelValueKind.Number),
        new("Birim", x => x.Birim),
        new("Kalan Gün", x => x.KalanGun, ExcelValueKind.Number),
        new("Durum", x => x.SaklamaDurumu),
        new("Depo Konumu", x => x.DepoKonumu),
        new("Tedarikçi", x => x.TedarikciAd),
        new("Notlar", x => x.Notlar)
    ];

    // ─── Derived lot fields ───────────────────────────────────────────────────

    private void UpdateLotDerivedFields()
    {
        // With no parsable expiry date, both derived boxes are blanked rather than left showing
        // values from an earlier date.
        if (!TryParseDate(ExpiryDateBox.Text, out var expiryDate))
        {
            RemainingDaysBox.Text = string.Empty;
            LotStatusBox.Text = string.Empty;
            return;
        }

        // Whole days from today to expiry: negative once expired and 0 on the expiry day itself.
        var remaining = (expiryDate.Date - DateTime.Today).Days;
        RemainingDaysBox.Text = remaining.ToString(TrCulture);
        var product = LotProductBox.SelectedItem as ProductOption;
        // Shelf life is null when no product is selected, which sends CalculateStatus down its
        // fixed seven-day rule.
        var shelfLife = product?.TavsiyeRafOmruGun;
        LotStatusBox.Text = CalculateStatus(remaining, shelfLife);
    }

    private static string CalculateStatus(int remainingDays, int? totalShelfLifeDays)
    {
        // Only a negative count is expired, so a lot expiring today is still graded by the rules
        // below.
        if (remainingDays < 0) return "Süresi Geçmiş";

        // Without a usable shelf life the cutoff is fixed at 7 days: 8 days gives "Normal", while
        // 7, or 0, gives "Riskli".
        if (totalShelfLifeDays is null or <= 0)
        {
            return remainingDays > 7 ? "Normal" : "Riskli";
        }

        // The grade is the share of shelf life left. With 100 days of shelf life, 20 left gives
        // 0.20, "Kritik"; 50 left gives "Riskli"; exactly 70 left gives 0.70, still "Riskli"; 71
        // left gives "Normal".
        var ratio = (double)remainingDays / totalShelfLifeDays.Value;
        return ratio switch
        {
            < 0.30   => "Kritik",
            <= 0.70  => "Riskli",
            _        => "Normal"
        };
    }

    // ─── Form state helpers ───────────────────────────────────────────────────

    private void ResetProductForm()
    {
        // Clearing the id makes the next product save act on a new record instead of the one last
        // selected.
        _editingProductId = null;
        ProductSelectBox.SelectedItem = null;
        ProductNameBox.Text = string.Empty;
        OrganismNameBox.Text = string.Empty;
        CategoryBox.SelectedIndex = 0;
        FormBox.SelectedIndex = 0;
        TargetPestBox.Text = string.Empty;
        StorageMinBox.Text = string.Empty;
        StorageMaxBox.Text = string.Empty;
        ShelfLifeBox.Text = string.Empty;
        // Picks the first supplier when any exist, otherwise -1 for no selection, since index 0
        // would be out of range on an empty list.
        SupplierBox.SelectedIndex = _supplierOptions.Count > 0 ? 0 : -1;
        ProductNotesBox.Text = string.Empty;
        ProductActiveBox.IsChecked = true;
    }

    private void ResetLotForm()
    {
        _editingLotId = null;
        LotsListBox.SelectedItem = null;
        // Same guard as for suppliers: index 0 only when the product box has items.
        LotProductBox.SelectedIndex = LotProductBox.ItemCount > 0 ? 0 : -1;
        LotNumberBox.Text = string.Empty;
        EntryDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        ExpiryDateBox.Text = DisplayFormatter.InputDate(DateTime.Today.AddDays(30));
        LotQuantityBox.Text = string.Empty;
        LotUnitBox.SelectedIndex = 0;
        LotLocationBox.Text = string.Empty;
        LotNotesBox.Text = string.Empty;
        UpdateLotDerivedFields();
    }

    // ─── Utility ──────────────────────────────────────────────────────────────

    private Task ShowMessageAsync(string message)
    {
        // When the view sits inside a Window, that window is passed as the dialog's owner;
        // otherwise the overload without an owner is used.
        if (TopLevel.GetTopLevel(this) is Window hostWindow)
        {
            return DialogService.ShowMessageAsync(hostWindow, "Bilgi", message);
        }

        return DialogService.ShowMessageAsync("Bilgi", message);
    }

    private static bool TryParseDate(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Turkish parsing is tried first, so text both cultures accept is read day-first; the
        // invariant culture is only a fallback for text the Turkish parse rejects.
        return DateTime.TryParse(text.Trim(), TrCulture, DateTimeStyles.None, out date) ||
               DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Dots are treated as thousands separators and dropped, and commas become the decimal point.
    /// The '#' placeholder keeps the dot removal separate from the comma replacement, so "1.234,5"
    /// ends as "1234.5".
    /// </summary>
    private static string NormalizeNumber(string? value) =>
        value?.Trim().Replace(".", "#").Replace(',', '.').Replace("#", string.Empty) ?? string.Empty;

    /// <summary>
    /// Blank text counts as success with a null value; only non-blank text that fails to parse
    /// returns false.
    /// </summary>
    private static bool TryParseNullableDouble(string? text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (double.TryParse(NormalizeNumber(text), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }
        return false;
    }

    private static bool TryParseNullableInt(string? text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // NumberStyles.Integer allows no group separators, so "1.000" fails here even though the
        // double helper would accept it.
        if (int.TryParse(text.Trim(), NumberStyles.Integer, TrCulture, out var parsed))
        {
            value = parsed;
            return true;
        }
        return false;
    }

    // ─── Option lists ─────────────────────────────────────────────────────────

    private static readonly OptionItem[] CategoryOptions =
    [
        new("Predator",       "Predatör"),
        new("Parazitoit",     "Parazitoit"),
        new("Mikroorganizma", "Mikroorganizma"),
        new("Diger",          "Diğer")
    ];

    /// <summary>
    /// Fixed choices for the product form box, which ResetProductForm sets back to index 0.
    /// </summary>
    private static readonly OptionItem[] FormOptions =
    [
        new("CanliBocek", "Canlı Böcek"),
        new("Akar",       "Akar"),
        new("SporToz",    "Spor/Toz"),
        new("Sivi",       "Sıvı"),
        new("Kapsul",     "Kapsül"),
        new("Diger",      "Diğer")
    ];

    /// <summary>
    /// The Label of the selected entry is what SaveLot_Click stores as the lot's unit.
    /// </summary>
    private static readonly OptionItem[] UnitOptions =
    [
        new("Adet",     "Adet"),
        new("Paket",    "Paket"),
        new("Kutu",     "Kutu"),
        new("Sise",     "Şişe"),
        new("Gram",     "Gram"),
        new("Kilogram", "Kilogram"),
        new("Litre",    "Litre"),
        new("Diger",    "Diğer")
    ];

    /// <summary>
    /// After the leading "Tum" entry, each key matches one of the four strings CalculateStatus
    /// returns, including the Turkish-spelled "Süresi Geçmiş".
    /// </summary>
    private static readonly OptionItem[] StatusOptions =
    [
        new("Tum",    "Tümü"),
        new("Normal", "Normal"),
        new("Riskli", "Riskli"),
        new("Kritik", "Kritik"),
        new("Süresi Geçmiş", "Süresi Geçmiş")
    ];
}
