/*
 * Drives a sales entry screen. It loads batch, customer and depot lookups into filter and form
 * combo boxes, lists the sales that match the filters, and saves, edits or soft-deletes one sale
 * at a time. The _selectedSale field switches the form between insert and update; picking a list
 * row sets it and ResetForm clears it. Saving checks batch status, required fields, numbers and,
 * for stock-consuming statuses, available depot stock before calling the repository. The rows
 * currently in the list feed the period comparison panel and the Excel, PDF and print exports, so
 * all of these reflect the last applied filters rather than a fresh query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.Core.Reporting;
using QuateVel.Data;
using QuateVel.App.Services;

namespace QuateVel.App.Modules;

public partial class SalesModuleView : UserControl
{
    /// <summary>
    /// Each repository and the comparison service is created once with the view and reused by every
    /// handler.
    /// </summary>
    private readonly SalesRepository _repo = new();
    private readonly ProductionBatchesRepository _batchesRepository = new();
    private readonly CustomersRepository _customersRepository = new();
    private readonly DepotsRepository _depotsRepository = new();
    private readonly DepotMovementsRepository _depotMovementsRepository = new();
    private readonly StatisticsComparisonService _comparisonService = new();
    /// <summary>
    /// Hold the loaded lookup options without the id-0 "all" entries. The form boxes bind to these
    /// directly, and ResetForm and SalesListBox_SelectionChanged search them by id. They start
    /// empty so those searches work before loading finishes.
    /// </summary>
    private IReadOnlyList<BatchOption> _batchOptions = Array.Empty<BatchOption>();
    private IReadOnlyList<CustomerOption> _customerOptions = Array.Empty<CustomerOption>();
    private IReadOnlyList<DepotOption> _depotOptions = Array.Empty<DepotOption>();
    /// <summary>
    /// Null while a new sale is being entered, otherwise the row being edited. SaveSale_Click
    /// chooses insert or update from this, and DeleteSale_Click requires it to be set.
    /// </summary>
    private SaleRow? _selectedSale;

    public SalesModuleView()
    {
        // Defaults the form date to today and the three status combo boxes to their first item
        // before any data loads.
        InitializeComponent();
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        CurrencyBox.SelectedIndex = 0;
        PaymentStatusBox.SelectedIndex = 0;
        SaleStatusBox.SelectedIndex = 0;
        // Loading runs whenever the control joins a visual tree, so reattaching reloads the
        // lookups and the list. The lambda is async void and nothing awaits it, so failures are
        // caught here and shown as a message.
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

    private async Task LoadAsync()
    {
        // Lookups go first because ReloadAsync reads the filter boxes they populate. The sale
        // number comes last since it only fills an empty box.
        await LoadLookupsAsync();
        await ReloadAsync();
        await EnsureGeneratedSaleNoAsync();
    }

    /// <summary>
    /// Fills three pairs of combo boxes. Each filter box gets a leading option with id 0 meaning no
    /// filter. Each form box holds only real options and selects the first one, or nothing (-1)
    /// when the list is empty.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        var batches = await _batchesRepository.GetLookupAsync();
        // The status is kept next to the display text so SaveSale_Click can refuse blocked batches
        // without another query.
        _batchOptions = batches
            .Select(x => new BatchOption(x.Id, $"{x.PartiNo} | {x.UrunAdi} | {x.Durum}", x.Durum))
            .ToList();
        var batchFilterOptions = new List<BatchOption> { new(0, "Tüm Partiler", string.Empty) };
        batchFilterOptions.AddRange(_batchOptions);
        BatchFilterBox.ItemsSource = batchFilterOptions;
        BatchFilterBox.SelectedIndex = 0;

        BatchBox.ItemsSource = _batchOptions;
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;

        var customers = await _customersRepository.GetLookupAsync(true);
        // A customer with a blank contact person shows the company name alone; otherwise the text
        // is "company | contact".
        _customerOptions = customers
            .Select(x => new CustomerOption(x.Id, string.IsNullOrWhiteSpace(x.YetkiliKisi) ? x.FirmaAdi : $"{x.FirmaAdi} | {x.YetkiliKisi}"))
            .ToList();
        var customerFilterOptions = new List<CustomerOption> { new(0, "Tüm Müşteriler") };
        customerFilterOptions.AddRange(_customerOptions);
        CustomerFilterBox.ItemsSource = customerFilterOptions;
        CustomerFilterBox.SelectedIndex = 0;

        CustomerBox.ItemsSource = _customerOptions;
        CustomerBox.SelectedIndex = _customerOptions.Count > 0 ? 0 : -1;

        var depots = await _depotsRepository.GetLookupAsync(true);
        _depotOptions = depots
            .Select(x => new DepotOption(x.Id, $"{x.Ad} ({x.Tur})"))
            .ToList();
        var depotFilterOptions = new List<DepotOption> { new(0, "Tüm Depolar") };
        depotFilterOptions.AddRange(_depotOptions);
        DepotFilterBox.ItemsSource = depotFilterOptions;
        DepotFilterBox.SelectedIndex = 0;

        DepotBox.ItemsSource = _depotOptions;
        DepotBox.SelectedIndex = _depotOptions.Count > 0 ? 0 : -1;

        // Only customers get a warning when empty, but any empty lookup leaves its form box
        // unselected, and SaveSale_Click then stops at that box's selection check.
        if (_customerOptions.Count == 0)
        {
            await ShowMessageAsync("Müşteri kaydı yok. Satış girebilmek için önce Müşteriler tablosuna kayıt eklenmeli.");
        }
    }

    private async Task ReloadAsync()
    {
        // The as cast yields null when nothing is selected; both null and the id-0 entry become a
        // null filter argument.
        var selectedBatch = BatchFilterBox.SelectedItem as BatchOption;
        var selectedDepot = DepotFilterBox.SelectedItem as DepotOption;
        var selectedCustomer = CustomerFilterBox.SelectedItem as CustomerOption;

        var rows = await _repo.GetAllAsync(
            selectedBatch is { Id: not 0 } ? selectedBatch.Id : null,
            selectedDepot is { Id: not 0 } ? selectedDepot.Id : null,
            selectedCustomer is { Id: not 0 } ? selectedCustomer.Id : null);

        // ToList gives the list box its own list, which the exports and the period handler later
        // read back through ItemsSource.
        SalesListBox.ItemsSource = rows.ToList();
        SalesCountText.Text = rows.Count == 0 ? "Kayıt yok." : $"{rows.Count} kayıt listeleniyor.";
        // The comparison panel is rebuilt from the same rows, so it matches what the list shows.
        RefreshComparison(rows);
    }

    private async Task EnsureGeneratedSaleNoAsync()
    {
        // Only an empty box is filled, so a number typed by the user or loaded from an edited row
        // is kept. The date comes from ParseDate and is null when the date box is blank or cannot
        // be read.
        if (string.IsNullOrWhiteSpace(SaleNoBox.Text))
        {
            SaleNoBox.Text = await _repo.GenerateNextSaleNoAsync(ParseDate(DateBox.Text));
        }
    }

    /// <summary>
    /// Re-runs the list query with the current filter boxes; the form and its edit state are left
    /// as they are.
    /// </summary>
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

    /// <summary>
    /// Validates the form, then inserts when _selectedSale is null and updates that sale otherwise.
    /// Any exception from the checks or the repository is shown as a message and leaves the form as
    /// typed.
    /// </summary>
    private async void SaveSale_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Each check returns early with a message at the first failure; nothing is written
            // until all of them pass.
            if (BatchBox.SelectedItem is not BatchOption batch)
            {
                await ShowMessageAsync("Parti seç.");
                return;
            }

            if (CustomerBox.SelectedItem is not CustomerOption customer)
            {
                await ShowMessageAsync("Müşteri seç.");
                return;
            }

            if (DepotBox.SelectedItem is not DepotOption depot)
            {
                await ShowMessageAsync("Depo seç.");
                return;
            }

            // The status strings are compared exactly against the value stored on BatchOption, so
            // any other spelling or casing passes these checks.
            if (batch.Status is "İptal" or "İmha Edildi")
            {
                await ShowMessageAsync("İptal veya imha edilmiş partiler için satış açılamaz.");
                return;
            }

            if (batch.Status == "Karantina")
            {
                await ShowMessageAsync("Karantinadaki partiler için satış engellidir.");
                return;
            }

            var saleNo = SaleNoBox.Text?.Trim();
            var date = DateBox.Text?.Trim();
            var shipmentDate = ShipmentDateBox.Text?.Trim();
            var unit = UnitBox.Text?.Trim();
            var saleStatus = GetSelectedComboBoxContent(SaleStatusBox);
            var paymentStatus = GetSelectedComboBoxContent(PaymentStatusBox);
            var currency = GetSelectedComboBoxContent(CurrencyBox);

            // GetSelectedComboBoxContent returns an empty string when no ComboBoxItem is selected,
            // so an unselected status or currency also fails here. Shipment date, invoice,
            // dispatch note, responsible person and description are optional.
            if (string.IsNullOrWhiteSpace(saleNo) ||
                string.IsNullOrWhiteSpace(date) ||
                string.IsNullOrWhiteSpace(unit) ||
                string.IsNullOrWhiteSpace(saleStatus) ||
                string.IsNullOrWhiteSpace(paymentStatus) ||
                string.IsNullOrWhiteSpace(currency))
            {
                await ShowMessageAsync("Zorunlu alanları doldur.");
                return;
            }

            // Commas become dots before invariant parsing, so "12,5" reads as 12.5. The amount
            // must be strictly positive.
            if (!double.TryParse(
                    NormalizeNumber(AmountBox.Text),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var amount) ||
                amount <= 0)
            {
                await ShowMessageAsync("Pozitif bir miktar gir.");
                return;
            }

            // A unit price of zero is allowed. A blank or unreadable price fails to parse and
            // shows the same message as a negative one.
            if (!double.TryParse(
                    NormalizeNumber(UnitPriceBox.Text),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var unitPrice) ||
                unitPrice < 0)
            {
                await ShowMessageAsync("Birim fiyat negatif olamaz.");
                return;
            }

            // Stock is checked only for statuses that SalesRepository.RequiresStockOutput accepts;
            // any other status saves regardless of quantity.
            if (SalesRepository.RequiresStockOutput(saleStatus))
            {
                var availableStock = await _depotMovementsRepository.GetAvailableStockAsync(
                    batch.Id,
                    depot.Id,
                    unit);

                // When the edited sale was already saved with a stock-consuming status against the
                // same depot, batch and unit, its own quantity is added back before comparing.
                // Example: available 3, the edited sale holds 5, the new amount is 7; 3 + 5 = 8 is
                // not below 7, so the edit proceeds. Changing the depot, batch or unit skips the
                // add-back.
                if (_selectedSale is not null &&
                    _selectedSale.DepoId == depot.Id &&
                    _selectedSale.PartiId == batch.Id &&
                    string.Equals(_selectedSale.Birim, unit, StringComparison.Ordinal) &&
                    SalesRepository.RequiresStockOutput(_selectedSale.SatisDurumu))
                {
                    availableStock += _selectedSale.Miktar;
                }

                if (availableStock < amount)
                {
                    await ShowMessageAsync("Bu partinin seçili depoda yeterli stoğu yok.");
                    return;
                }
            }

            // The total shown in TotalAmountBox is not sent; the request carries only quantity and
            // unit price. A blank shipment date is stored as null.
            var request = new SalesSaveRequest
            {
                PartiId = batch.Id,
                MusteriId = customer.Id,
                DepoId = depot.Id,
                SatisNo = saleNo,
                Tarih = date,
                SevkTarihi = string.IsNullOrWhiteSpace(shipmentDate) ? null : shipmentDate,
                Miktar = amount,
                Birim = unit,
                BirimFiyat = unitPrice,
                ParaBirimi = currency,
                OdemeDurumu = paymentStatus,
                SatisDurumu = saleStatus,
                FaturaNo = InvoiceBox.Text?.Trim(),
                IrsaliyeNo = DispatchNoteBox.Text?.Trim(),
                SorumluKisi = ResponsibleBox.Text?.Trim(),
                Aciklama = DescriptionBox.Text?.Trim()
            };

            // The license check applies only when creating a record; updates skip it. A failed
            // check returns here without a message of this view's own.
            if (_selectedSale is null)
            {
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                await _repo.InsertAsync(request);
            }
            else
            {
                // An update passes the row's depot movement id along with the sale id.
                await _repo.UpdateAsync(_selectedSale.Id, _selectedSale.DepoHareketiId, request);
            }

            // Order matters: ResetForm empties the sale number, which lets
            // EnsureGeneratedSaleNoAsync produce a fresh one for the next entry.
            await ReloadAsync();
            ResetForm();
            await EnsureGeneratedSaleNoAsync();
            await ShowMessageAsync("Kayıt başarılı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the picked row into the form and switches to edit mode. ResetForm sets SelectedItem
    /// to null, which raises this handler with no SaleRow, and the early return then leaves the
    /// cleared form untouched.
    /// </summary>
    private void SalesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SalesListBox.SelectedItem is not SaleRow row)
        {
            return;
        }

        _selectedSale = row;
        // FirstOrDefault yields null when the row's id is not among the loaded options. That box
        // then shows no selection, and a save stops at its selection check.
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == row.PartiId);
        CustomerBox.SelectedItem = _customerOptions.FirstOrDefault(x => x.Id == row.MusteriId);
        DepotBox.SelectedItem = _depotOptions.FirstOrDefault(x => x.Id == row.DepoId);
        SaleNoBox.Text = row.SatisNo;
        DateBox.Text = DisplayFormatter.InputDate(row.Tarih);
        ShipmentDateBox.Text = DisplayFormatter.InputDate(row.SevkTarihi);
        AmountBox.Text = DisplayFormatter.InputNumber(row.Miktar, 2);
        UnitBox.Text = row.Birim;
        UnitPriceBox.Text = DisplayFormatter.InputNumber(row.BirimFiyat, 2);
        TotalAmountBox.Text = DisplayFormatter.InputNumber(row.ToplamTutar, 2);
        InvoiceBox.Text = row.FaturaNo ?? string.Empty;
        DispatchNoteBox.Text = row.IrsaliyeNo ?? string.Empty;
        ResponsibleBox.Text = row.SorumluKisi ?? string.Empty;
        DescriptionBox.Text = row.Aciklama ?? string.Empty;
        // Combo boxes are matched by exact item text; a value with no match leaves the previous
        // selection in place.
        SelectComboBoxItem(CurrencyBox, row.ParaBirimi);
        SelectComboBoxItem(PaymentStatusBox, row.OdemeDurumu);
        SelectComboBoxItem(SaleStatusBox, row.SatisDurumu);
    }

    /// <summary>
    /// Drops any edit in progress and asks for a new sale number for the empty form.
    /// </summary>
    private async void NewSale_Click(object? sender, RoutedEventArgs e)
    {
        ResetForm();
        await EnsureGeneratedSaleNoAsync();
    }

    private async void DeleteSale_Click(object? sender, RoutedEventArgs e)
    {
        // The guard sits outside the try because it only shows a message.
        if (_selectedSale is null)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seç.");
            return;
        }

        try
        {
            // Passes both ids to the repository's soft delete, then reloads the list and returns
            // the form to new-sale mode.
            await _repo.SoftDeleteAsync(_selectedSale.Id, _selectedSale.DepoHareketiId);
            await ReloadAsync();
            ResetForm();
            await EnsureGeneratedSaleNoAsync();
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
            // Exports the rows currently listed, which are the result of the last applied filter,
            // not a fresh query. With no ItemsSource, an empty list is exported.
            var rows = SalesListBox.ItemsSource?.Cast<SaleRow>().ToList() ?? new List<SaleRow>();
            // The success message appears only when the export call returns true; a false result
            // ends silently. The analysis section may be null when no comparison records exist.
            if (await ExcelExportService.ExportAsync(
                this,
                $"satislar-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Satışlar",
                rows,
                [
                    new ExcelExportColumn<SaleRow>("Satış No", x => x.SatisNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Müşteri", x => x.MusteriAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Depo", x => x.DepoAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Sevk Tarihi", x => x.SevkTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SaleRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Birim Fiyat", x => x.BirimFiyat, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Toplam", x => x.ToplamTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Ödeme Durumu", x => x.OdemeDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Satış Durumu", x => x.SatisDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("İrsaliye No", x => x.IrsaliyeNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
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
            var rows = SalesListBox.ItemsSource?.Cast<SaleRow>().ToList() ?? new List<SaleRow>();
            // Uses the same column set as the Excel export and also passes a report title and a
            // section label.
            if (await PdfExportService.ExportAsync(
                this,
                $"satislar-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Satışlar Raporu",
                "Satış",
                rows,
                [
                    new ExcelExportColumn<SaleRow>("Satış No", x => x.SatisNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Müşteri", x => x.MusteriAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Depo", x => x.DepoAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Sevk Tarihi", x => x.SevkTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SaleRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Birim Fiyat", x => x.BirimFiyat, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Toplam", x => x.ToplamTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Ödeme Durumu", x => x.OdemeDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Satış Durumu", x => x.SatisDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("İrsaliye No", x => x.IrsaliyeNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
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

    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = SalesListBox.ItemsSource?.Cast<SaleRow>().ToList() ?? new List<SaleRow>();
            // Takes the same arguments as ExportPdf_Click and reports success the same way, only
            // when the call returns true.
            if (await PdfExportService.PrintAsync(
                this,
                $"satislar-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Satışlar Raporu",
                "Satış",
                rows,
                [
                    new ExcelExportColumn<SaleRow>("Satış No", x => x.SatisNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Müşteri", x => x.MusteriAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Depo", x => x.DepoAdi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Sevk Tarihi", x => x.SevkTarihi, ExcelValueKind.Date),
                    new ExcelExportColumn<SaleRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new ExcelExportColumn<SaleRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Birim Fiyat", x => x.BirimFiyat, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Toplam", x => x.ToplamTutar, ExcelValueKind.Currency),
                    new ExcelExportColumn<SaleRow>("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Ödeme Durumu", x => x.OdemeDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Satış Durumu", x => x.SatisDurumu, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Fatura No", x => x.FaturaNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("İrsaliye No", x => x.IrsaliyeNo, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new ExcelExportColumn<SaleRow>("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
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
    /// Returns the form to new-sale mode. It clears _selectedSale and the list selection, reselects
    /// the first option in each form box or none when the list is empty, sets today's date and
    /// empties the rest, including the sale number.
    /// </summary>
    private void ResetForm()
    {
        _selectedSale = null;
        SalesListBox.SelectedItem = null;
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        CustomerBox.SelectedIndex = _customerOptions.Count > 0 ? 0 : -1;
        DepotBox.SelectedIndex = _depotOptions.Count > 0 ? 0 : -1;
        SaleNoBox.Text = string.Empty;
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        ShipmentDateBox.Text = string.Empty;
        AmountBox.Text = string.Empty;
        UnitBox.Text = string.Empty;
        UnitPriceBox.Text = string.Empty;
        TotalAmountBox.Text = string.Empty;
        CurrencyBox.SelectedIndex = 0;
        PaymentStatusBox.SelectedIndex = 0;
        SaleStatusBox.SelectedIndex = 0;
        InvoiceBox.Text = string.Empty;
        DispatchNoteBox.Text = string.Empty;
        ResponsibleBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
    }

    /// <summary>
    /// Shows quantity times price, formatted by DisplayFormatter.InputNumber with 2. If either
    /// field fails to parse, the total is blanked. Negative or zero inputs are still multiplied:
    /// "2,5" and "4" give 10.
    /// </summary>
    private void UpdateTotalPreview()
    {
        if (double.TryParse(NormalizeNumber(AmountBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) &&
            double.TryParse(NormalizeNumber(UnitPriceBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var unitPrice))
        {
            TotalAmountBox.Text = DisplayFormatter.InputNumber(amount * unitPrice, 2);
        }
        else
        {
            TotalAmountBox.Text = string.Empty;
        }
    }

    private void AmountOrPrice_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateTotalPreview();
    }

    /// <summary>
    /// Switching the comparison period recomputes from the rows already listed, without querying
    /// again.
    /// </summary>
    private void ComparisonPanel_PeriodChanged(object? sender, ComparisonPeriodType e)
    {
        var rows = SalesListBox.ItemsSource?.Cast<SaleRow>().ToList() ?? new List<SaleRow>();
        RefreshComparison(rows);
    }

    /// <summary>
    /// Dates come from ParseDate on each row's Tarih and amounts from ToplamTutar; the customer
    /// name and sale number are passed as the other two selectors.
    /// </summary>
    private void RefreshComparison(IReadOnlyList<SaleRow> rows)
    {
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.ToplamTutar,
            x => x.MusteriAdi,
            x => x.SatisNo);

        // When no records come back, the panel shows an empty message and Compare is not called.
        if (records.Count == 0)
        {
            ComparisonPanel.SetEmpty("Karşılaştırma için tarihli satış kaydı bulunamadı.");
            return;
        }

        var comparison = _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod);
        ComparisonPanel.SetComparison(
            comparison,
            "Toplam Tutar",
            "Ortalama Tutar",
            "En çok işlem yapılan müşteri",
            "En büyük satış",
            "En düşük satış");
    }

    /// <summary>
    /// Builds the same comparison as RefreshComparison for the exports, using the panel's currently
    /// selected period. It returns null when there are no records, and that null is passed straight
    /// to the export call.
    /// </summary>
    private ReportAnalysisSection? BuildReportAnalysis(IReadOnlyList<SaleRow> rows)
    {
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.ToplamTutar,
            x => x.MusteriAdi,
            x => x.SatisNo);

        if (records.Count == 0)
        {
            return null;
        }

        var comparison = _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod);

        return new ReportAnalysisSection(
            "Rapor Özeti",
            "Toplam Satış Tutarı",
            "Ortalama Satış Tutarı",
            "En çok işlem yapılan müşteri",
            "En büyük işlem",
            comparison,
            ReportAnalysisValueKind.Currency,
            null,
            "Dönem Karşılaştırması");
    }

    /// <summary>
    /// Parents the dialog to the hosting window when the control sits inside a Window; otherwise
    /// the dialog is shown without an owner.
    /// </summary>
    private Task ShowMessageAsync(string message) =>
        TopLevel.GetTopLevel(this) is Window ownerWindow
            ? DialogService.ShowMessageAsync(ownerWindow, "Bilgi", message)
            : DialogService.ShowMessageAsync("Bilgi", message);

    /// <summary>
    /// Null becomes an empty string, which then fails to parse in every caller.
    /// </summary>
    private static string NormalizeNumber(string? value) =>
        (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Tries Turkish culture first and then the invariant culture, so text that both could read is
    /// taken in Turkish order. Blank or unparseable text yields null rather than throwing.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var date)
            && !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return null;
        }

        return date;
    }

    /// <summary>
    /// Returns empty text when the selection is not a ComboBoxItem or has no content; callers treat
    /// that as a missing value.
    /// </summary>
    private static string GetSelectedComboBoxContent(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Only ComboBoxItem entries are compared, and the loop stops at the first match.
    /// </summary>
    private static void SelectComboBoxItem(ComboBox comboBox, string value)
    {
        for (var index = 0; index < comboBox.ItemCount; index++)
        {
            if (comboBox.Items[index] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal))
            {
                comboBox.SelectedIndex = index;
                break;
            }
        }
    }

    /// <summary>
    /// ToString supplies the text the combo boxes show for each option. Status carries the batch
    /// state that SaveSale_Click checks.
    /// </summary>
    private sealed record BatchOption(long Id, string DisplayName, string Status)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Same display pattern as BatchOption; id 0 is reserved for the "all" filter entry.
    /// </summary>
    private sealed record CustomerOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Same display pattern as BatchOption; id 0 is reserved for the "all" filter entry.
    /// </summary>
    private sealed record DepotOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
