/*
 * Drives the depot movement screen: it loads the batch and depot lookups into the filter and form
 * combo boxes, then lists movements and stock summaries for the current filters. Loading runs once
 * the control is attached, always in the order lookups, movements, stock summary, and the filter
 * buttons and delete repeat the last two steps. Selecting a list row copies its values into the
 * edit form and remembers it in _selectedMovement for deletion. The rows currently in the movement
 * list also feed the comparison panel and the Excel export.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Core.Reporting;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    private readonly DepotMovementsRepository _repo = new();
    private readonly ProductionBatchesRepository _batchesRepository = new();
    private readonly DepotsRepository _depotsRepository = new();
    private readonly StatisticsComparisonService _comparisonService = new();

    /// <summary>
    /// Batch choices without the Id 0 "all" placeholder; the form's BatchBox and row selection look
    /// up entries here.
    /// </summary>
    private IReadOnlyList<BatchOption> _batchOptions = Array.Empty<BatchOption>();
    /// <summary>
    /// Every depot returned by the lookup, active or not; the form's DepotBox shows only the active
    /// ones.
    /// </summary>
    private IReadOnlyList<DepotOption> _depotOptions = Array.Empty<DepotOption>();
    /// <summary>
    /// Set only by selecting a list row; DeleteMovement_Click needs it.
    /// </summary>
    private DepotMovementRow? _selectedMovement;

    public DepotMovementsModuleView()
    {
        InitializeComponent();
        MovementTypeBox.ItemsSource = MovementTypes;
        MovementTypeBox.SelectedIndex = 0;
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        TimeBox.Text = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        StatusBox.SelectedIndex = 1;
        // Loading waits until the control is attached rather than running in the constructor, and
        // it runs again each time the control is attached. The catch matters because an exception
        // escaping an async lambda handler would not be observed by any caller.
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
        // Lookups must load first because both reloads read the filter combo boxes' selections,
        // which are set only here.
        await LoadLookupsAsync();
        await ReloadAsync();
        await ReloadStockSummaryAsync();
    }

    private async Task LoadLookupsAsync()
    {
        var batches = await _batchesRepository.GetLookupAsync();
        _batchOptions = batches.Select(x => new BatchOption(x.Id, $"{x.PartiNo} | {x.UrunAdi} | {x.Durum}", x.Durum)).ToList();
        // The filter list puts an Id 0 placeholder first, and the reload methods treat Id 0 as "no
        // filter".
        BatchFilterBox.ItemsSource = new[] { new BatchOption(0, "Tüm Partiler", string.Empty) }.Concat(_batchOptions).ToList();
        BatchFilterBox.SelectedIndex = 0;
        BatchBox.ItemsSource = _batchOptions;
        // With no batches the index is -1, so the form has no batch selected.
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;

        var depots = await _depotsRepository.GetLookupAsync(false);
        _depotOptions = depots.Select(x => new DepotOption(x.Id, $"{x.Ad} ({x.Tur})", x.Tur, x.AktifMi == 1)).ToList();
        // Source and target boxes share this list, so their first item is the Id 0 placeholder.
        // They hold the same DepotOption instances as _depotOptions, which lets row selection
        // match by reference.
        var depotFilterOptions = new[] { new DepotOption(0, "Tüm Depolar", string.Empty, true) }.Concat(_depotOptions).ToList();
        DepotFilterBox.ItemsSource = depotFilterOptions;
        DepotFilterBox.SelectedIndex = 0;
        DepotBox.ItemsSource = _depotOptions.Where(x => x.IsActive).ToList();
        DepotBox.SelectedIndex = 0;
        SourceDepotBox.ItemsSource = depotFilterOptions;
        SourceDepotBox.SelectedIndex = 0;
        TargetDepotBox.ItemsSource = depotFilterOptions;
        TargetDepotBox.SelectedIndex = 0;
    }

    private async Task ReloadAsync()
    {
        var selectedBatch = BatchFilterBox.SelectedItem as BatchOption;
        var selectedDepot = DepotFilterBox.SelectedItem as DepotOption;
        // The Id 0 placeholder or an empty selection becomes null, so the repository does not
        // filter on that field.
        var rows = await _repo.GetAllAsync(selectedBatch is { Id: not 0 } ? selectedBatch.Id : null, selectedDepot is { Id: not 0 } ? selectedDepot.Id : null);
        MovementsListBox.ItemsSource = rows.ToList();
        MovementCountText.Text = rows.Count == 0 ? "Kayit yok." : $"{rows.Count} kayit listeleniyor.";
        // The comparison panel is refreshed from exactly the rows just shown.
        RefreshComparison(rows);
    }

    private async Task ReloadStockSummaryAsync()
    {
        var selectedBatch = BatchFilterBox.SelectedItem as BatchOption;
        var selectedDepot = DepotFilterBox.SelectedItem as DepotOption;
        var batchId = selectedBatch is { Id: not 0 } ? selectedBatch.Id : (long?)null;
        var depotId = selectedDepot is { Id: not 0 } ? selectedDepot.Id : (long?)null;
        var rows = await _repo.GetStockSummaryAsync(batchId, depotId);
        // Batch totals are filtered only by batch, never by depot.
        var totalRows = await _repo.GetBatchTotalStockAsync(batchId);
        StockSummaryListBox.ItemsSource = rows.ToList();
        StockSummaryText.Text = rows.Count == 0 ? "Stok yok." : $"{rows.Count} stok kalemi listeleniyor.";
        // Each total is formatted with at most two decimals under invariant culture. For example,
        // 12.5 becomes "12.5" and 3.456 becomes "3.46", and the totals are joined with " | ".
        BatchTotalStockText.Text = totalRows.Count == 0
            ? string.Empty
            : string.Join(" | ", totalRows.Select(x => $"{x.PartiNo}: {x.ToplamStok.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {x.Birim}"));
    }

    /// <summary>
    /// The handler is async void, so every failure is caught here and shown as a message instead of
    /// escaping the handler.
    /// </summary>
    private async void ApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadAsync();
            await ReloadStockSummaryAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }

    private void MovementsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler returns without touching the form when the selection is cleared, for example
        // when a reload replaces ItemsSource.
        if (MovementsListBox.SelectedItem is not DepotMovementRow row)
        {
            return;
        }

        _selectedMovement = row;
        // FirstOrDefault yields null for an unknown id, which leaves the box with no selection.
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == row.PartiId);
        MovementTypeBox.SelectedItem = MovementTypes.FirstOrDefault(x => string.Equals(x.Value, row.HareketTuru, StringComparison.Ordinal));
        DepotBox.SelectedItem = _depotOptions.FirstOrDefault(x => x.Id == row.DepoId);
        // If the row has no matching source depot, the box falls back to its first item, the Id 0
        // placeholder.
        SourceDepotBox.SelectedItem = _depotOptions.FirstOrDefault(x => x.Id == row.KaynakDepoId) ?? SourceDepotBox.Items.Cast<object>().First();
        TargetDepotBox.SelectedItem = _depotOptions.FirstOrDefault(x => x.Id == row.HedefDepoId) ?? TargetDepotBox.Items.Cast<object>().First();
        DateBox.Text = DisplayFormatter.InputDate(row.Tarih);
        TimeBox.Text = row.Saat ?? string.Empty;
        AmountBox.Text = DisplayFormatter.InputNumber(row.Miktar, 2);
        UnitBox.Text = row.Birim;
        ResponsibleBox.Text = row.SorumluKisi ?? string.Empty;
        DocumentNoBox.Text = row.BelgeNo ?? string.Empty;
        DescriptionBox.Text = row.Aciklama ?? string.Empty;
        SelectComboBoxItem(StatusBox, row.Durum);
    }

    private void SaveMovement_Click(object? sender, RoutedEventArgs e) => Save();

    private void NewMovement_Click(object? sender, RoutedEventArgs e) => ResetForm();

    private void ComparisonPanel_PeriodChanged(object? sender, ComparisonPeriodType e)
    {
        // Before the first load ItemsSource is null, so the panel gets an empty list. Otherwise it
        // gets the rows last set by ReloadAsync.
        var currentRows = MovementsListBox.ItemsSource?.Cast<DepotMovementRow>().ToList() ?? new List<DepotMovementRow>();
        RefreshComparison(currentRows);
    }

    private async void DeleteMovement_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedMovement is null)
        {
            await ShowMessageAsync("Silmek icin listeden bir kayit sec.");
            return;
        }

        try
        {
            // The record is soft-deleted, and then both lists are reloaded so the stock summary
            // reflects the change.
            await _repo.SoftDeleteAsync(_selectedMovement.Id);
            await ReloadAsync();
            await ReloadStockSummaryAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
        // The form is reset whether or not the delete succeeded.
        ResetForm();
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The export uses the rows currently listed, so the active filters apply to the file
            // as well.
            var rows = MovementsListBox.ItemsSource?.Cast<DepotMovementRow>().ToList() ?? new List<DepotMovementRow>();
            var columns = new[]
            {
                new ExcelExportColumn<DepotMovementRow>("Parti", x => x.PartiNo, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Hareket Türü", x => x.HareketTuruGorunen, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Depo", x => x.DepoAd, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                new ExcelExportColumn<DepotMovementRow>("Saat", x => x.Saat, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                new ExcelExportColumn<DepotMovementRow>("Birim", x => x.Birim, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Kaynak Depo", x => x.KaynakDepoAd, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Hedef Depo", x => x.HedefDepoAd, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Belge No", x => x.BelgeNo, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Durum", x => x.Durum, ExcelValueKind.Text),
                new ExcelExportColumn<DepotMovementRow>("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
            };

            // The file name carries a yyyyMMdd-HHmmss stamp of the current local time. The success
            // message appears only when the service returns true.
            var exported = await ExcelExportService.ExportAsync(this, $"depo-hareketleri-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx", "Depo Hareketleri", rows, columns, BuildReportAnalysis(rows));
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
}
