/*
 * Runs the seed purchase screen as an Avalonia user control, where a form creates or edits
 * purchase records and a list shows every stored purchase. When the control is attached, it loads
 * the supplier and production batch lookups and then the purchase list. Selecting a row in the
 * list fills the form and sets `_editingId`, so the next save updates that record instead of
 * inserting a new one. After a save, the form resets and all three data sets reload. The
 * comparison panel and the Excel, PDF and print reports are all built from the rows held in the
 * list's `ItemsSource`, so they match what the list shows without another database query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Core.Reporting;

namespace QuateVel.App.Modules;

public partial class SeedPurchasesModuleView : UserControl
{
    /// <summary>
    /// Each view instance creates its own repositories and comparison service rather than receiving
    /// them from outside.
    /// </summary>
    private readonly SeedPurchasesRepository _repo = new();
    private readonly SuppliersRepository _suppliersRepository = new();
    private readonly ProductionBatchesRepository _batchesRepository = new();
    private readonly StatisticsComparisonService _comparisonService = new();
    /// <summary>
    /// Null means the form is creating a new record. Selecting a list row sets it to that row's id,
    /// and `ResetForm` clears it again.
    /// </summary>
    private long? _editingId;
    /// <summary>
    /// The option lists are kept in fields so that list selection and form reset can find items by
    /// id without querying again.
    /// </summary>
    private IReadOnlyList<SupplierOption> _supplierOptions = Array.Empty<SupplierOption>();
    private IReadOnlyList<BatchOption> _batchOptions = Array.Empty<BatchOption>();

    public SeedPurchasesModuleView()
    {
        InitializeComponent();

        UnitBox.Text = "Adet";
        // The unit box starts with a default unit and the date box with today's date, using the
        // same defaults `ResetForm` restores.
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);

        // Data loads here rather than in the constructor, and it loads again each time the control
        // is attached. Errors are caught inside the lambda because nothing awaits this async
        // handler.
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
    /// The lookups load before the purchase list so that the option lists are filled by the time a
    /// row selection has to match supplier and batch ids.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        await LoadSuppliersAsync();
        await LoadBatchesAsync();
        await ReloadAsync();
    }

    private async System.Threading.Tasks.Task LoadSuppliersAsync()
    {
        // The query follows the current search text and the favourites checkbox. The checkbox's
        // null state counts as unchecked.
        var suppliers = await _suppliersRepository.GetLookupAsync(SupplierSearchBox.Text, true, FavoriteSuppliersOnlyBox.IsChecked == true);
        _supplierOptions = suppliers.Select(x => new SupplierOption(x.Id, $"{x.Ad} ({x.Tur})")).ToList();
        // The current selection's id is read before `ItemsSource` is replaced, because replacing
        // the source can clear the selection.
        var selectedId = (SupplierBox.SelectedItem as SupplierOption)?.Id;
        SupplierBox.ItemsSource = _supplierOptions;
        // The previous supplier stays selected if it is still in the new list. Otherwise the first
        // option is chosen, or nothing (-1) when the list is empty. For example, if supplier 7 was
        // selected and the search now leaves out 7, the first remaining supplier becomes selected.
        SupplierBox.SelectedItem = _supplierOptions.FirstOrDefault(x => x.Id == selectedId);

        if (SupplierBox.SelectedItem is null)
        {
            SupplierBox.SelectedIndex = _supplierOptions.Count > 0 ? 0 : -1;
        }
    }

    private async System.Threading.Tasks.Task LoadBatchesAsync()
    {
        // The batch lookup takes no filter, but the selection is kept by id in the same way as for
        // suppliers.
        var batches = await _batchesRepository.GetLookupAsync();
        _batchOptions = batches.Select(x => new BatchOption(x.Id, BuildBatchDisplayName(x))).ToList();
        var selectedId = (BatchBox.SelectedItem as BatchOption)?.Id;
        BatchBox.ItemsSource = _batchOptions;
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == selectedId);

        if (BatchBox.SelectedItem is null)
        {
            BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// Only the purchase list and the comparison are refreshed here; the supplier and batch lookups
    /// are left as they are.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync()
    {
        var rows = await _repo.GetAllAsync();
        // The list gets its own copy of the rows, and the export and comparison handlers later
        // read that copy back from `ItemsSource`.
        PurchasesListBox.ItemsSource = rows.ToList();
        PurchaseCountText.Text = rows.Count == 0 ? "Kayıt yok." : $"{rows.Count} kayıt listeleniyor.";
        RefreshComparison(rows);
    }

    /// <summary>
    /// The checks run in order: supplier, batch, quantity, unit, date, then the optional amount.
    /// The first failure shows a message and returns, leaving the form and `_editingId` unchanged.
    /// </summary>
    private async void SavePurchase_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The selection is also null when an edited row's supplier is missing from the
            // filtered supplier list, and in that case this message appears as well.
            if (SupplierBox.SelectedItem is not SupplierOption supplier)
            {
                await ShowMessageAsync("Önce en az bir tedarikçi kaydı oluştur.");
                return;
            }

            if (BatchBox.SelectedItem is not BatchOption batch)
            {
                await ShowMessageAsync("Önce üretim partisi oluşturun.");
                return;
            }

            // Commas become dots before parsing with the invariant culture, so "12,5" becomes
            // "12.5" and parses as 12.5. Text such as "1.250,5" becomes "1.250.5", which has two
            // decimal points and fails. There is no range check, so zero or negative values are
            // passed on as parsed.
            if (!double.TryParse(NormalizeNumber(QuantityBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity))
            {
                await ShowMessageAsync("Geçerli bir miktar gir.");
                return;
            }

            var unit = UnitBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim boş olamaz.");
                return;
            }

            // The date is only checked for being non-empty and is stored as text. Whether it
            // parses matters only later, in `ParseDate`.
            var date = DateBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(date))
            {
                await ShowMessageAsync("Tarih boş olamaz.");
                return;
            }

            // A blank amount box stores null, and only non-blank text has to parse.
            double? amount = null;
            var amountText = AmountBox.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(amountText))
            {
                if (!double.TryParse(NormalizeNumber(amountText), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedAmount))
                {
                    await ShowMessageAsync("Geçerli bir ödenen tutar gir.");
                    return;
                }

                amount = parsedAmount;
            }
            var invoice = InvoiceBox.Text?.Trim();
            var notes = PurchaseNotesBox.Text?.Trim();

            // The license feature check applies only when inserting; updates to an existing record
            // skip it.
            if (_editingId is null)
            {
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                await _repo.InsertAsync(supplier.Id, batch.Id, quantity, unit, amount, invoice, date, notes);
            }
            else
            {
                await _repo.UpdateAsync(_editingId.Value, supplier.Id, batch.Id, quantity, unit, amount, invoice, date, notes);
            }

            // The form resets before the reload, so the lookup reload keeps the first supplier and
            // batch that `ResetForm` just selected.
            ResetForm();
            await LoadAsync();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Clearing the list selection also raises this event, and the type check then returns without
    /// changing anything.
    /// </summary>
    private void PurchasesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PurchasesListBox.SelectedItem is not SeedPurchaseRow row)
            return;

        _editingId = row.Id;
        QuantityBox.Text = DisplayFormatter.InputNumber(row.Miktar);
        UnitBox.Text = row.Birim;
        AmountBox.Text = DisplayFormatter.InputNumber(row.OdenenTutar);
        InvoiceBox.Text = row.FaturaNo ?? "";
        DateBox.Text = DisplayFormatter.InputDate(row.Tarih);
        PurchaseNotesBox.Text = row.Notlar ?? "";
        EditModeText.Text = $"Düzenleme modu: #{row.Id}";

        // Supplier and batch are matched by id against the current option lists. If an id is not
        // there, for example because a supplier search is active, the combo box is left with no
        // selection.
        SupplierBox.SelectedItem = _supplierOptions.FirstOrDefault(x => x.Id == row.TedarikciId);
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == row.PartiId);
    }

    private void NewPurchase_Click(object? sender, RoutedEventArgs e) => ResetForm();

    /// <summary>
    /// The record to delete comes from the list selection, not from `_editingId`. Afterwards only
    /// the purchase list is reloaded.
    /// </summary>
    private async void DeletePurchase_Click(object? sender, RoutedEventArgs e)
    {
        if (PurchasesListBox.SelectedItem is not SeedPurchaseRow row)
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
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the form to create mode. Setting the list selection to null raises
    /// `SelectionChanged`, which returns early because no row is selected.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        PurchasesListBox.SelectedItem = null;
        SupplierBox.SelectedIndex = _supplierOptions.Count > 0 ? 0 : -1;
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        QuantityBox.Text = "";
        UnitBox.Text = "Adet";
        AmountBox.Text = "";
        InvoiceBox.Text = "";
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        PurchaseNotesBox.Text = "";
        EditModeText.Text = "";
    }

    /// <summary>
    /// Every text change queries the supplier lookup again with the new search text.
    /// </summary>
    private async void SupplierSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Toggling the favourites filter reloads suppliers and keeps the current selection by id where
    /// it is still present.
    /// </summary>
    private async void FavoriteSuppliersOnlyBox_Changed(object? sender, RoutedEventArgs e)
    {
        try
        {
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Changing the period recomputes the comparison from the rows already listed, without going
    /// back to the repository.
    /// </summary>
    private void ComparisonPanel_PeriodChanged(object? sender, ComparisonPeriodType e)
    {
        // Before the first load `ItemsSource` is null, and then an empty list is used.
        var rows = PurchasesListBox.ItemsSource?.Cast<SeedPurchaseRow>().ToList() ?? new List<SeedPurchaseRow>();
        RefreshComparison(rows);
    }

    /// <summary>
    /// The export covers the rows as currently listed. The file name gets a timestamp to the
    /// second, and the analysis section is null when no row has a usable date.
    /// </summary>
    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = PurchasesListBox.ItemsSource?.Cast<SeedPurchaseRow>().ToList() ?? new List<SeedPurchaseRow>();
            if (await ExcelExportService.ExportAsync(
                this,
                $"tohum-alimlari-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Tohum Alımları",
                rows,
                [
                    new ExcelExportColumn<SeedPurchaseRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Tedarikçi", x => x.TedarikciAd, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Parti", x => x.PartiEtiketi, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Ödenen Tutar", x => x.OdenenTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SeedPurchaseRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SeedPurchaseRow>("Notlar", x => x.Notlar, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
            {
                // The success message appears only when the export service returns true.
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Excel'e aktarma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the same column set as the Excel export, with a separate report title and sheet title.
    /// </summary>
    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = PurchasesListBox.ItemsSource?.Cast<SeedPurchaseRow>().ToList() ?? new List<SeedPurchaseRow>();
            if (await PdfExportService.ExportAsync(
                this,
                $"tohum-alimlari-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Tohum Alımları Raporu",
                "Tohum Alımları",
                rows,
                [
                    new ExcelExportColumn<SeedPurchaseRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Tedarikçi", x => x.TedarikciAd, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Parti", x => x.PartiEtiketi, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Ödenen Tutar", x => x.OdenenTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SeedPurchaseRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SeedPurchaseRow>("Notlar", x => x.Notlar, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
            {
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("PDF'e aktarma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Printing goes through `PdfExportService.PrintAsync` with the same columns. The success
    /// message tells the user to pick a printer in the PDF viewer that opens.
    /// </summary>
    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = PurchasesListBox.ItemsSource?.Cast<SeedPurchaseRow>().ToList() ?? new List<SeedPurchaseRow>();
            if (await PdfExportService.PrintAsync(
                this,
                $"tohum-alimlari-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Tohum Alımları Raporu",
                "Tohum Alımları",
                rows,
                [
                    new ExcelExportColumn<SeedPurchaseRow>("Id", x => x.Id, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Tedarikçi", x => x.TedarikciAd, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Parti", x => x.PartiEtiketi, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SeedPurchaseRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Ödenen Tutar", x => x.OdenenTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SeedPurchaseRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SeedPurchaseRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SeedPurchaseRow>("Notlar", x => x.Notlar, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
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
    /// When the control is hosted in a `Window`, the dialog is owned by that window; otherwise the
    /// overload without an owner is used.
    /// </summary>
    private System.Threading.Tasks.Task ShowMessageAsync(string message)
    {
        return (TopLevel.GetTopLevel(this) as Window) is { } owner
            ? DialogService.ShowMessageAsync(owner, "Bilgi", message)
            : DialogService.ShowMessageAsync("Bilgi", message);
    }

    /// <summary>
    /// Turns null into empty text, trims it and replaces every comma with a dot, so a decimal comma
    /// parses with the invariant culture.
    /// </summary>
    private static string NormalizeNumber(string? value)
        => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Each row becomes a comparison record made of its parsed date, its quantity as the value, its
    /// supplier name and a label built from the purchase id.
    /// </summary>
    private void RefreshComparison(IReadOnlyList<SeedPurchaseRow> rows)
    {
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.Miktar,
            x => x.TedarikciAd,
            x => $"Alım #{x.Id}");

        // When no records come back, the panel shows an empty message instead of a comparison.
        if (records.Count == 0)
        {
            ComparisonPanel.SetEmpty("Karşılaştırma için tarihli tohum alımı bulunamadı.");
            return;
        }

        // The panel's currently selected period decides how the records are grouped for the
        // comparison.
        var result = _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod);
        ComparisonPanel.SetComparison(result, "Toplam Miktar", "Ortalama Miktar", "En çok işlem yapılan tedarikçi", "En büyük alım", "En düşük alım");
    }

    /// <summary>
    /// Builds the same records as `RefreshComparison`. It returns null when there are none, so the
    /// reports can leave out the analysis section.
    /// </summary>
    private ReportAnalysisSection? BuildReportAnalysis(IReadOnlyList<SeedPurchaseRow> rows)
    {
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.Miktar,
            x => x.TedarikciAd,
            x => $"Alım #{x.Id}");

        if (records.Count == 0)
        {
            return null;
        }

        // The comparison uses the panel's selected period, so exported reports match what the
        // panel shows.
        return new ReportAnalysisSection(
            "Rapor Özeti",
            "Toplam Tohum Alımı",
            "Ortalama Alım",
            "En çok alım yapılan tedarikçi",
            "En büyük işlem",
            _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod),
            ReportAnalysisValueKind.Number,
            "adet",
            "Dönem Karşılaştırması");
    }

    /// <summary>
    /// Builds a label of batch number, product name and field name joined by " | ", with
    /// placeholder text when the field name is blank.
    /// </summary>
    private static string BuildBatchDisplayName(ProductionBatchLookupRow row)
    {
        var field = string.IsNullOrWhiteSpace(row.AlanAd) ? "Alan yok" : row.AlanAd;
        return $"{row.PartiNo} | {row.UrunAdi} | {field}";
    }

    /// <summary>
    /// The Turkish culture is tried first, so dotted dates are read day-first, and the invariant
    /// culture is the fallback. Blank or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : null;
    }

    /// <summary>
    /// `ToString` returns `DisplayName`, so the combo box shows readable text without an item
    /// template.
    /// </summary>
    private sealed record SupplierOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Same shape as `SupplierOption`: the id is used for matching and `DisplayName` is what the
    /// batch combo box shows.
    /// </summary>
    private sealed record BatchOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
