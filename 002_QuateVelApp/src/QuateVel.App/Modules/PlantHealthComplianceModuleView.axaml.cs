/*
 * Lets a user record, edit, soft-delete, filter and export plant protection applications, each
 * tied to a production batch and an area. When the control is attached, LoadAsync fills in the
 * business name, the batch and area pickers and their filter lists, then ReloadAsync queries the
 * repository with the chosen filters. Picking a list row copies it into the form and sets
 * _editingId, which makes SaveApplication_Click update that record instead of inserting a new one;
 * ResetForm clears that state. After a save the filters are reset, the list is reloaded and the
 * saved row is selected again. The Excel, PDF and print actions all reuse the listed rows and one
 * shared column set.
 */
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Globalization;

namespace QuateVel.App.Modules;

public partial class PlantHealthComplianceModuleView : UserControl
{
    private const string ModuleTitle = "Zararlı Organizma Kontrolü";
    private const string ReportTitle = "Zararlı Organizma Kontrolü Raporu";
    private const string ReportSectionTitle = "Zararlı Organizma Kontrolü Kayıtları";
    private const string FileNamePrefix = "zararli-organizma-kontrolu";
    /// <summary>
    /// Sentinel placed first in the batch filter list. IsAll makes ReloadAsync send null instead of
    /// its Id of 0, so the query is not narrowed by batch.
    /// </summary>
    private static readonly BatchOption AllBatchFilter = new(0, "Tüm Partiler", null, string.Empty, true);
    /// <summary>
    /// Area counterpart of AllBatchFilter; ReloadAsync turns its IsAll flag into a null area
    /// filter.
    /// </summary>
    private static readonly AreaOption AllAreaFilter = new(0, "Tüm Alanlar", true);
    private readonly PlantHealthComplianceRepository _repository = new();
    private readonly ProductionBatchesRepository _batchesRepository = new();
    private readonly AreasRepository _areasRepository = new();
    private readonly BusinessProfileRepository _businessProfileRepository = new();
    private readonly QuateVel.App.Services.AuthenticatedUser _currentUser;
    /// <summary>
    /// Real batches only, without the sentinel. It is kept so that form selections can be looked up
    /// by Id when a row is edited or the form is reset.
    /// </summary>
    private IReadOnlyList<BatchOption> _batchOptions = Array.Empty<BatchOption>();
    private IReadOnlyList<AreaOption> _areaOptions = Array.Empty<AreaOption>();
    /// <summary>
    /// Null means the form holds a new record; a value is the Id that the next save will update.
    /// </summary>
    private long? _editingId;
    /// <summary>
    /// Null when the profile row is missing or its name is blank; GetBusinessNameOrFallback then
    /// supplies the placeholder text.
    /// </summary>
    private string? _businessName;

    public PlantHealthComplianceModuleView(QuateVel.App.Services.AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();

        ApplicationDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        UnitBox.Text = "Litre";
        // Preset to the current user; ApplicationsListBox_SelectionChanged overwrites it with the
        // stored user when a record is opened.
        AppliedByBox.Text = currentUser.AdSoyad;
        // Only users whose Rol is Yonetici get themselves prefilled as responsible engineer;
        // ResetForm repeats the same rule.
        if (currentUser.Rol == QuateVel.Core.Security.UserRole.Yonetici)
        {
            ResponsibleEngineerBox.Text = currentUser.AdSoyad;
        }

        // Runs on every attach, not only the first one, so re-adding the view reloads all lookups
        // and the list. The handler is async, so failures are caught here and shown instead of
        // escaping.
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
    /// The pickers are filled before ReloadAsync, because ReloadAsync reads the batch and area
    /// filter selections.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadBusinessProfileAsync();
        await LoadBatchesAsync();
        await LoadAreasAsync();
        await ReloadAsync();
    }

    private async Task LoadBusinessProfileAsync()
    {
        var row = await _businessProfileRepository.GetAsync();
        // Trims the stored name; a blank or missing name becomes null rather than an empty string.
        _businessName = string.IsNullOrWhiteSpace(row?.IsletmeAdi) ? null : row.IsletmeAdi.Trim();
    }

    private async Task LoadBatchesAsync()
    {
        var rows = await _batchesRepository.GetLookupAsync();
        // Each lookup row keeps its area and product name, so that choosing a batch can prefill
        // the area and product fields.
        _batchOptions = rows
            .Select(x => new BatchOption(x.Id, BuildBatchDisplayName(x), x.AlanId, x.UrunAdi))
            .ToList();
        BatchBox.ItemsSource = _batchOptions;
        // Selects the first batch when there is one; -1 leaves the picker empty, and
        // SaveApplication_Click then refuses to save.
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;

        // The filter list is a separate list starting with the sentinel, so index 0 always means
        // no batch filter.
        var filterOptions = new List<BatchOption> { AllBatchFilter };
        filterOptions.AddRange(_batchOptions);
        BatchFilterBox.ItemsSource = filterOptions;
        BatchFilterBox.SelectedIndex = 0;
    }

    private async Task LoadAreasAsync()
    {
        var rows = await _areasRepository.GetLookupAsync();
        _areaOptions = rows
            .Select(x => new AreaOption(x.Id, x.Ad + " (" + x.Tur + ")", false))
            .ToList();
        AreaBox.ItemsSource = _areaOptions;
        AreaBox.SelectedIndex = _areaOptions.Count > 0 ? 0 : -1;

        var filterOptions = new List<AreaOption> { AllAreaFilter };
        filterOptions.AddRange(_areaOptions);
        AreaFilterBox.ItemsSource = filterOptions;
        AreaFilterBox.SelectedIndex = 0;
    }

    private async Task ReloadAsync()
    {
        // A null selection also yields a null Id, so a missing filter behaves the same as the All
        // entry.
        var batch = BatchFilterBox.SelectedItem as BatchOption;
        var area = AreaFilterBox.SelectedItem as AreaOption;
        var rows = await _repository.GetApplicationsAsync(
            batch is { IsAll: false } ? batch.Id : null,
            area is { IsAll: false } ? area.Id : null,
            SearchFilterBox.Text);

        ApplicationsListBox.ItemsSource = rows.ToList();
        // The count text uses the number of rows returned, so zero rows gets its own message
        // instead of a count.
        ApplicationCountText.Text = rows.Count == 0 ? "Kayıt yok." : $"{rows.Count} kayıt listeleniyor.";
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

    /// <summary>
    /// Prefills the product name from the chosen batch. It also moves the area picker to the
    /// batch's area when the batch has one; if that area is not among the loaded areas,
    /// FirstOrDefault gives null and clears the area selection.
    /// </summary>
    private void BatchBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (BatchBox.SelectedItem is not BatchOption batch)
        {
            return;
        }

        ProductNameBox.Text = batch.ProductName;
        if (batch.AreaId.HasValue)
        {
            AreaBox.SelectedItem = _areaOptions.FirstOrDefault(x => x.Id == batch.AreaId.Value);
        }
    }

    private void ApplicationDateBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateSafeHarvestDate();
    }

    private void QuarantineDaysBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateSafeHarvestDate();
    }

    /// <summary>
    /// Derives the safe harvest date as the application date plus the quarantine days. For example,
    /// 7 days gives the date one week after the application, written as day.month.year. An
    /// unparsable date, or days that are non-numeric or negative, empties the box instead of
    /// leaving a stale value.
    /// </summary>
    private void UpdateSafeHarvestDate()
    {
        if (!TryParseDate(ApplicationDateBox.Text, out var applicationDate))
        {
            SafeHarvestDateBox.Text = string.Empty;
            return;
        }

        if (!int.TryParse(QuarantineDaysBox.Text?.Trim(), out var quarantineDays) || quarantineDays < 0)
        {
            SafeHarvestDateBox.Text = string.Empty;
            return;
        }

        SafeHarvestDateBox.Text = applicationDate.AddDays(quarantineDays)
            .ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
    }

    /// <summary>
    /// Checks the form in a fixed order and stops at the first failure with a message. Batch, area,
    /// product name, used product and a parsable date are required. Amount and quarantine days are
    /// optional, but when present they must parse and must not be negative.
    /// </summary>
    private async void SaveApplication_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (BatchBox.SelectedItem is not BatchOption batch)
            {
                await ShowMessageAsync("Önce üretim partisi oluşturun.");
                return;
            }

            if (AreaBox.SelectedItem is not AreaOption area)
            {
                await ShowMessageAsync("Uygulama için bir alan seçin.");
                return;
            }

            var productName = ProductNameBox.Text?.Trim();
            var usedProduct = UsedProductBox.Text?.Trim();
            var applicationDateText = ApplicationDateBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(productName))
            {
                await ShowMessageAsync("Ürün adı boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(usedProduct))
            {
                await ShowMessageAsync("Kullanılan bitki koruma ürünü boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(applicationDateText) || !TryParseDate(applicationDateText, out var parsedApplicationDate))
            {
                await ShowMessageAsync("Geçerli bir uygulama tarihi girin.");
                return;
            }

            double? usedAmount = null;
            if (!string.IsNullOrWhiteSpace(UsedAmountBox.Text))
            {
                // A comma decimal separator is turned into a dot before parsing with the invariant
                // culture, so "12,5" and "12.5" both give 12.5.
                if (!double.TryParse(NormalizeNumber(UsedAmountBox.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedAmount))
                {
                    await ShowMessageAsync("Geçerli bir kullanılan miktar girin.");
                    return;
                }

                if (parsedAmount < 0)
                {
                    await ShowMessageAsync("Negatif miktar girilemez.");
                    return;
                }

                usedAmount = parsedAmount;
            }

            int? quarantineDays = null;
            if (!string.IsNullOrWhiteSpace(QuarantineDaysBox.Text))
            {
                if (!int.TryParse(QuarantineDaysBox.Text.Trim(), out var parsedDays))
                {
                    await ShowMessageAsync("Karantina süresi gün cinsinden sayı olmalı.");
                    return;
                }

                if (parsedDays < 0)
                {
                    await ShowMessageAsync("Karantina süresi negatif olamaz.");
                    return;
                }

                quarantineDays = parsedDays;
            }

            // The safe harvest date is stored as the box's text, not parsed again; it may be empty
            // or typed by hand.
            var safeHarvestDateText = SafeHarvestDateBox.Text?.Trim();
            var pestOrDisease = NullIfWhiteSpace(PestOrDiseaseBox.Text);
            var activeIngredient = NullIfWhiteSpace(ActiveIngredientBox.Text);
            var dose = NullIfWhiteSpace(DoseBox.Text);
            var unit = NullIfWhiteSpace(UnitBox.Text);
            // Optional text fields are trimmed, and blanks become null so they are stored as
            // missing values.
            var responsibleEngineer = NullIfWhiteSpace(ResponsibleEngineerBox.Text);
            var notes = NullIfWhiteSpace(NotesBox.Text);

            var isNewRecord = !_editingId.HasValue;
            long savedId;
            if (isNewRecord)
            {
                // The license feature check applies only to creating records; updates of existing
                // records skip it.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                savedId = await _repository.InsertApplicationAsync(
                    batch.Id,
                    area.Id,
                    productName,
                    pestOrDisease,
                    usedProduct,
                    activeIngredient,
                    parsedApplicationDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")),
                    dose,
                    usedAmount,
                    unit,
                    _currentUser.Id,
                    responsibleEngineer,
                    quarantineDays,
                    safeHarvestDateText,
                    notes);
            }
            else
            {
                savedId = _editingId!.Value;
                await _repository.UpdateApplicationAsync(
                    savedId,
                    batch.Id,
                    area.Id,
                    productName,
                    pestOrDisease,
                    usedProduct,
                    activeIngredient,
                    parsedApplicationDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")),
                    dose,
                    usedAmount,
                    unit,
                    _currentUser.Id,
                    responsibleEngineer,
                    quarantineDays,
                    safeHarvestDateText,
                    notes);
            }

            // The form is reset before the reload. If selecting the saved row afterwards raises
            // ApplicationsListBox_SelectionChanged, the form is filled with that record again and
            // _editingId is set.
            ResetForm();
            await RefreshListAfterSaveAsync(savedId);
            await ShowMessageAsync(isNewRecord
                ? "Kayıt başarıyla eklendi ve listede gösterildi."
                : "Kayıt başarıyla güncellendi ve listede gösterildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the chosen row into the form and switches to edit mode. The batch is set before the
    /// area and product name, so the row's own values win over the defaults that
    /// BatchBox_SelectionChanged derives from the batch. The stored safe harvest date is written
    /// after the quarantine days, so it overrides any value recomputed from them.
    /// </summary>
    private void ApplicationsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ApplicationsListBox.SelectedItem is not PlantHealthApplicationRow row)
        {
            return;
        }

        _editingId = row.Id;
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == row.UretimPartisiId);
        AreaBox.SelectedItem = _areaOptions.FirstOrDefault(x => x.Id == row.AlanId);
        ProductNameBox.Text = row.UrunAdi;
        PestOrDiseaseBox.Text = row.ZararliVeyaHastalikAdi ?? string.Empty;
        UsedProductBox.Text = row.KullanilanUrunAdi;
        ActiveIngredientBox.Text = row.EtkenMadde ?? string.Empty;
        ApplicationDateBox.Text = DisplayFormatter.InputDate(row.UygulamaTarihi);
        DoseBox.Text = row.Doz ?? string.Empty;
        UsedAmountBox.Text = DisplayFormatter.InputNumber(row.KullanilanMiktar, 2);
        UnitBox.Text = row.Birim ?? string.Empty;
        ResponsibleEngineerBox.Text = row.SorumluMuhendisAdi ?? string.Empty;
        QuarantineDaysBox.Text = row.KarantinaSuresiGun?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        SafeHarvestDateBox.Text = DisplayFormatter.InputDate(row.GuvenliHasatTarihi);
        NotesBox.Text = row.Notlar ?? string.Empty;
        // Falls back to the current user when the stored user name is null.
        AppliedByBox.Text = row.UygulamayiYapanKullaniciAdi ?? _currentUser.AdSoyad;
    }

    private void NewApplication_Click(object? sender, RoutedEventArgs e)
        => ResetForm();

    /// <summary>
    /// Deletes the record selected in the list, with no confirmation step. The form is then reset
    /// and the list reloaded with the current filters, which are kept.
    /// </summary>
    private async void DeleteApplication_Click(object? sender, RoutedEventArgs e)
    {
        if (ApplicationsListBox.SelectedItem is not PlantHealthApplicationRow row)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seçin.");
            return;
        }

        try
        {
            await _repository.SoftDeleteApplicationAsync(row.Id);
            ResetForm();
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private async void InsertSampleData_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The sample needs a batch whose display text contains either marker, compared without
            // regard to case; the first match is used.
            var sampleBatch = _batchOptions.FirstOrDefault(x =>
                x.DisplayName.Contains("Domates", StringComparison.OrdinalIgnoreCase) ||
                x.DisplayName.Contains("TEST-DOM", StringComparison.OrdinalIgnoreCase));

            if (sampleBatch is null)
            {
                await ShowMessageAsync("Örnek veri için önce Domates üretim partisi oluşturun.");
                return;
            }

            // The area is chosen in this order: a name containing "Sera 1", then the batch's own
            // area, then the first area.
            var sampleArea = _areaOptions.FirstOrDefault(x => x.DisplayName.Contains("Sera 1", StringComparison.OrdinalIgnoreCase)) ??
                             _areaOptions.FirstOrDefault(x => x.Id == sampleBatch.AreaId) ??
                             _areaOptions.FirstOrDefault();

            if (sampleArea is null)
            {
                await ShowMessageAsync("Örnek veri için önce alan / sera kaydı oluşturun.");
                return;
            }

            var observationDate = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
            // Adds an observation and an application for the same batch, area and day. The
            // application has a 7-day quarantine and a safe harvest date seven days after today.
            await _repository.InsertObservationAsync(
                sampleBatch.Id,
                sampleArea.Id,
                "Domates",
                "Beyaz sinek",
                observationDate,
                _currentUser.Id,
                _currentUser.AdSoyad,
                "Örnek gözlem kaydı");

            var id = await _repository.InsertApplicationAsync(
                sampleBatch.Id,
                sampleArea.Id,
                "Domates",
                "Beyaz sinek",
                "Örnek BKÜ Kaydı",
                "Örnek Etken Madde",
                observationDate,
                "100 ml / da",
                100,
                "ml",
                _currentUser.Id,
                _currentUser.AdSoyad,
                7,
                DateTime.Today.AddDays(7).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")),
                "Bakanlık uyum modülü örnek test verisi");

            ResetForm();
            await RefreshListAfterSaveAsync(id);
            await ShowMessageAsync("Örnek test verisi eklendi ve listede gösterildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Örnek veri eklenemedi: " + ex.Message);
        }
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The business profile is read again so that the report's business name column uses
            // the latest saved name.
            await LoadBusinessProfileAsync();
            // Exports exactly the rows currently listed, so active filters narrow the report. A
            // source of another type, or none, gives an empty report.
            var rows = ApplicationsListBox.ItemsSource as IEnumerable<PlantHealthApplicationRow>;
            var exportRows = rows?.ToList() ?? new List<PlantHealthApplicationRow>();
            var columns = BuildExportColumns();

            // A false result produces no message, so the export service decides what happens on
            // cancel or failure.
            if (await ExcelExportService.ExportAsync(
                    this,
                    $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                    ReportSectionTitle,
                    exportRows,
                    columns))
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
            await LoadBusinessProfileAsync();
            var rows = ApplicationsListBox.ItemsSource as IEnumerable<PlantHealthApplicationRow>;
            var exportRows = rows?.ToList() ?? new List<PlantHealthApplicationRow>();
            var columns = BuildExportColumns();

            if (await PdfExportService.ExportAsync(
                    this,
                    $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                    ReportTitle,
                    ReportSectionTitle,
                    exportRows,
                    columns))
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
            await LoadBusinessProfileAsync();
            var rows = ApplicationsListBox.ItemsSource as IEnumerable<PlantHealthApplicationRow>;
            var exportRows = rows?.ToList() ?? new List<PlantHealthApplicationRow>();
            var columns = BuildExportColumns();

            // Builds the same PDF as ExportPdf_Click but passes it to PrintAsync; a timestamped
            // file name is still supplied.
            if (await PdfExportService.PrintAsync(
                    this,
                    $"{FileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                    ReportTitle,
                    ReportSectionTitle,
                    exportRows,
                    columns))
            {
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Yazdırma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// One column set is shared by the Excel, PDF and print output. The first column ignores the
    /// row and repeats the business name on every line.
    /// </summary>
    private IReadOnlyList<ExcelExportColumn<PlantHealthApplicationRow>> BuildExportColumns()
    {
        return new[]
        {
            new ExcelExportColumn<PlantHealthApplicationRow>("İşletme Adı", _ => GetBusinessNameOrFallback(), ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Ürün / Parti Bilgisi", x => x.PartiEtiketi, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Sera / Parsel Bilgisi", x => x.AlanAd, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Uygulama Tarihi", x => x.UygulamaTarihi, ExcelValueKind.Date),
            new ExcelExportColumn<PlantHealthApplicationRow>("Kullanılan Bitki Koruma Ürünü", x => x.KullanilanUrunAdi, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Etken Madde", x => x.EtkenMadde, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Doz / Miktar", BuildDoseAndAmountText, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Uygulayan Kişi", x => x.UygulamayiYapanKullaniciAdi, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Sorumlu Mühendis", x => x.SorumluMuhendisAdi, ExcelValueKind.Text),
            new ExcelExportColumn<PlantHealthApplicationRow>("Karantina Süresi", x => x.KarantinaSuresiGun, ExcelValueKind.Number),
            new ExcelExportColumn<PlantHealthApplicationRow>("Hasat İçin Güvenli Tarih", x => x.GuvenliHasatTarihi, ExcelValueKind.Date),
            new ExcelExportColumn<PlantHealthApplicationRow>("Notlar", x => x.Notlar, ExcelValueKind.Text),
        };
    }

    /// <summary>
    /// Reads _businessName when each cell is built, so the value comes from the last
    /// LoadBusinessProfileAsync call.
    /// </summary>
    private string GetBusinessNameOrFallback()
    {
        return string.IsNullOrWhiteSpace(_businessName) ? "Tanımlanmadı" : _businessName;
    }

    /// <summary>
    /// Joins whichever parts exist with " | ". A row with dose "100 ml / da", amount 100 and unit
    /// "ml" gives "Doz: 100 ml / da | Miktar: " plus the formatted 100 and " ml". A row with
    /// neither dose nor amount gives an empty string. The unit is added only when there is an
    /// amount.
    /// </summary>
    private static string BuildDoseAndAmountText(PlantHealthApplicationRow row)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.Doz))
        {
            parts.Add("Doz: " + row.Doz);
        }

        if (row.KullanilanMiktar.HasValue)
        {
            var amount = DisplayFormatter.NumberText(row.KullanilanMiktar, 2);
            if (!string.IsNullOrWhiteSpace(row.Birim))
            {
                amount += " " + row.Birim;
            }

            parts.Add("Miktar: " + amount);
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Returns the form to new-record mode with the same defaults the constructor sets. The batch
    /// index is set before the product name is cleared, so any prefill made by the batch selection
    /// handler ends up empty.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        // Clearing the list selection also stops a later click on the same row from being ignored
        // as an unchanged selection.
        ApplicationsListBox.SelectedItem = null;
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        AreaBox.SelectedIndex = _areaOptions.Count > 0 ? 0 : -1;
        ProductNameBox.Text = string.Empty;
        PestOrDiseaseBox.Text = string.Empty;
        UsedProductBox.Text = string.Empty;
        ActiveIngredientBox.Text = string.Empty;
        ApplicationDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        DoseBox.Text = string.Empty;
        UsedAmountBox.Text = string.Empty;
        UnitBox.Text = "Litre";
        ResponsibleEngineerBox.Text = _currentUser.Rol == QuateVel.Core.Security.UserRole.Yonetici ? _currentUser.AdSoyad : string.Empty;
        QuarantineDaysBox.Text = string.Empty;
        SafeHarvestDateBox.Text = string.Empty;
        NotesBox.Text = string.Empty;
        AppliedByBox.Text = _currentUser.AdSoyad;
    }

    /// <summary>
    /// Clears the filters first, so a just-saved row that the old filters would hide still appears.
    /// Then it selects that row by Id when it is in the reloaded list.
    /// </summary>
    private async Task RefreshListAfterSaveAsync(long? targetId = null)
    {
        ResetFilters();
        await ReloadAsync();
        if (targetId is long id && ApplicationsListBox.ItemsSource is IEnumerable<PlantHealthApplicationRow> rows)
        {
            var selected = rows.FirstOrDefault(x => x.Id == id);
            if (selected is not null)
            {
                ApplicationsListBox.SelectedItem = selected;
            }
        }
    }

    private void ResetFilters()
    {
        SearchFilterBox.Text = string.Empty;
        BatchFilterBox.SelectedIndex = 0;
        AreaFilterBox.SelectedIndex = 0;
    }

    private Task ShowMessageAsync(string message)
    {
        // Shows the dialog owned by the window hosting this control; when the control is not
        // inside a Window, it uses the overload without an owner.
        return TopLevel.GetTopLevel(this) is Window window
            ? DialogService.ShowMessageAsync(window, "Bilgi", message)
            : DialogService.ShowMessageAsync("Bilgi", message);
    }

    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Only trims and swaps commas for dots. A text with both separators, such as "1.234,5",
    /// becomes "1.234.5" and then fails parsing in SaveApplication_Click.
    /// </summary>
    private static string NormalizeNumber(string? value)
        => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Tries the tr-TR culture first, so day.month.year text is read with the day first. The
    /// invariant culture is tried only when that fails.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime date)
    {
        return DateTime.TryParse(value, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out date) ||
               DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Gives "PartiNo | UrunAdi", adding " | AlanAd" when the batch has an area name; the
    /// sample-data search matches against this text.
    /// </summary>
    private static string BuildBatchDisplayName(ProductionBatchLookupRow row)
    {
        return string.IsNullOrWhiteSpace(row.AlanAd)
            ? $"{row.PartiNo} | {row.UrunAdi}"
            : $"{row.PartiNo} | {row.UrunAdi} | {row.AlanAd}";
    }

    /// <summary>
    /// ToString supplies the text shown by the pickers. IsAll defaults to false, so only the
    /// sentinel sets it.
    /// </summary>
    private sealed record BatchOption(long Id, string DisplayName, long? AreaId, string ProductName, bool IsAll = false)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Same role as BatchOption for areas; IsAll has no default here, so every construction states
    /// it.
    /// </summary>
    private sealed record AreaOption(long Id, string DisplayName, bool IsAll)
    {
        public override string ToString() => DisplayName;
    }
}
