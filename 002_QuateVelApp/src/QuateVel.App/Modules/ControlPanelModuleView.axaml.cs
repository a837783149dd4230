/*
 * Fills a dashboard each time the control is attached to the visual tree. LoadAsync refreshes the
 * license status, then awaits each ControlPanelRepository query in turn, and only afterwards calls
 * the Bind methods that write the results into text blocks, bar charts and list boxes. The four
 * chart and sales-summary results are also kept in fields. Each list or chart binder shows either
 * its items control or its empty-state text. Any exception during loading is caught by
 * SafeLoadAsync and shown as a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Core.Reporting;
using ClosedXML.Excel;

namespace QuateVel.App.Modules;

public partial class ControlPanelModuleView : UserControl
{
    /// <summary>
    /// These widths are the bar length given to the largest value in each chart; other bars scale
    /// in proportion. For example, with a maximum of 1000 and a row of 250, the bar is 0.25 × 260 =
    /// 65.
    /// </summary>
    private const double CostByTypeChartWidth = 260d;
    private const double CostComparisonChartWidth = 240d;
    private const double CustomerSalesChartWidth = 260d;
    private const string AnalysisWorksheetName = "Kontrol Paneli Analiz";
    private const string AnalysisReportTitle = "Kontrol Paneli Analizleri";
    private const string AnalysisReportSectionTitle = "Analiz Verileri";
    private readonly ControlPanelRepository _repo = new();
    private readonly StatisticsComparisonService _comparisonService = new();
    private readonly AuthenticatedUser _currentUser;
    /// <summary>
    /// These four fields keep the most recent chart and sales-summary data. LoadAsync overwrites
    /// them before binding, and until then they start empty or null.
    /// </summary>
    private IReadOnlyList<ControlPanelCostByTypeRow> _costByTypeRows = Array.Empty<ControlPanelCostByTypeRow>();
    private ControlPanelCostComparisonRow? _costComparison;
    private IReadOnlyList<ControlPanelSalesByCustomerRow> _salesByCustomerRows = Array.Empty<ControlPanelSalesByCustomerRow>();
    private ControlPanelSalesPeriodSummaryRow? _salesPeriodSummary;
    /// <summary>
    /// Counts, the completion rate and other numbers formatted here with this culture use Turkish
    /// separators, so 72.5 is written "72,5".
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    public ControlPanelModuleView(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        // The handler runs again on every attach, so re-attaching the view reloads all data.
        // SafeLoadAsync keeps exceptions from escaping this async event lambda.
        AttachedToVisualTree += async (_, __) => await SafeLoadAsync();
    }

    private async Task SafeLoadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, and loading is then abandoned.
            await ShowMessageAsync("Kontrol Paneli", $"Kontrol paneli yüklenemedi: {ex.Message}");
        }
    }

    private async Task LoadAsync()
    {
        // The license refresh is awaited before any repository query runs.
        await AppLicenseService.RefreshAsync(false);
        // Queries run one after another, not in parallel. If one throws, none of the Bind calls
        // run and the screen keeps its earlier content, but any chart fields assigned before the
        // failure already hold new data.
        var summary = await _repo.GetSummaryAsync();
        var planProgress = await _repo.GetPlanProgressSummaryAsync();
        var recentEvents = await _repo.GetRecentProductionEventsAsync(8);
        var upcomingTasks = await _repo.GetUpcomingTasksAsync();
        var criticalStocks = await _repo.GetCriticalStockItemsAsync();
        var expiringLots = await _repo.GetExpiringLotsAsync();
        var quarantineWarnings = await _repo.GetQuarantineWarningsAsync();
        var pesticideWarnings = await _repo.GetPesticideWarningsAsync();
        var recentSales = await _repo.GetRecentSalesAsync(8);
        var pendingShipments = await _repo.GetPendingShipmentsAsync();
        var backup = await _repo.GetBackupStatusAsync();
        _costByTypeRows = await _repo.GetProductionEventCostByTypeForCurrentYearAsync();
        _costComparison = await _repo.GetProductionEventCostComparisonAsync();
        _salesByCustomerRows = await _repo.GetSalesByCustomerForCurrentYearAsync();
        _salesPeriodSummary = await _repo.GetSalesPeriodSummaryAsync();

        // Binding starts only after every query has finished, so the screen is updated from a
        // single complete load.
        BindSummary(summary);
        BindPlanProgress(planProgress);
        BindCostByTypeChart(_costByTypeRows);
        BindCostComparisonChart(_costComparison);
        BindSalesByCustomerChart(_salesByCustomerRows);
        BindSalesPeriodSummary(_salesPeriodSummary);
        BindRecentEvents(recentEvents);
        BindUpcomingTasks(upcomingTasks);
        BindCriticalStocks(criticalStocks);
        BindExpiringLots(expiringLots);
        BindWarnings(quarantineWarnings, pesticideWarnings);
        BindSales(recentSales, pendingShipments);
        BindBackupStatus(backup);
        BindLicenseStatus();
    }

    private void BindSummary(ControlPanelSummaryRow row)
    {
        ActivePlanCountText.Text = row.ActivePlanCount.ToString(TrCulture);
        DelayedPlanCountText.Text = row.DelayedPlanItemCount.ToString(TrCulture);
        UpcomingTaskCountText.Text = row.UpcomingTaskCount.ToString(TrCulture);
        DelayedEventCountText.Text = row.DelayedProductionEventCount.ToString(TrCulture);
        CriticalStockCountText.Text = row.CriticalStockCount.ToString(TrCulture);
    }

    private void BindPlanProgress(ControlPanelPlanProgressRow row)
    {
        PlannedTargetText.Text = FormatNumber(row.PlannedQuantity);
        ActualProgressText.Text = FormatNumber(row.ActualQuantity);
        // The percent sign goes before the value, and "0.#" keeps at most one decimal place. For
        // example, 72.46 becomes "%72,5".
        CompletionRateText.Text = $"%{row.CompletionRatePercent.ToString("0.#", TrCulture)}";
    }

    private void BindCostByTypeChart(IReadOnlyList<ControlPanelCostByTypeRow> rows)
    {
        // The maximum is taken over all rows, but rows with a cost of zero or less are dropped
        // below. Each bar is rounded to 0.1 and given a floor of 18 so small costs stay visible.
        // For example, with a maximum of 5000 and a cost of 100, 0.02 × 260 = 5.2, which is raised
        // to 18.
        var maxCost = rows.Count == 0 ? 0d : rows.Max(x => x.TotalCost);
        var items = rows
            .Where(x => x.TotalCost > 0)
            .Select(x => new ControlPanelChartBarItem
            {
                Label = DisplayEventType(x.EventType),
                ShortLabel = ShortenLabel(DisplayEventType(x.EventType), 24),
                ValueText = FormatMoney(x.TotalCost, "TL"),
                BarWidth = maxCost <= 0d ? 0d : Math.Max(18d, Math.Round((x.TotalCost / maxCost) * CostByTypeChartWidth, 1)),
                BarOpacity = 1,
            })
            .ToList();

        CostByTypeItemsControl.ItemsSource = items;
        CostByTypeItemsControl.IsVisible = items.Count > 0;
        CostByTypeEmptyText.IsVisible = items.Count == 0;
    }

    /// <summary>
    /// When both period totals are zero or less, the chart is replaced by its empty text. This also
    /// avoids dividing by a zero maximum.
    /// </summary>
    private void BindCostComparisonChart(ControlPanelCostComparisonRow row)
    {
        var maxCost = Math.Max(row.CurrentTotalCost, row.PreviousTotalCost);
        if (maxCost <= 0d)
        {
            CostComparisonItemsControl.ItemsSource = null;
            CostComparisonItemsControl.IsVisible = false;
            CostComparisonEmptyText.IsVisible = true;
            return;
        }

        var items = new[]
        {
            new ControlPanelChartBarItem
            {
                Label = row.CurrentPeriodLabel,
                ShortLabel = row.CurrentPeriodLabel,
                ValueText = FormatMoney(row.CurrentTotalCost, "TL"),
                BarWidth = Math.Max(18d, Math.Round((row.CurrentTotalCost / maxCost) * CostComparisonChartWidth, 1)),
                BarOpacity = 1d,
            },
            new ControlPanelChartBarItem
            {
                Label = row.PreviousPeriodLabel,
                ShortLabel = row.PreviousPeriodLabel,
                ValueText = FormatMoney(row.PreviousTotalCost, "TL"),
                BarWidth = row.PreviousTotalCost <= 0d ? 18d : Math.Max(18d, Math.Round((row.PreviousTotalCost / maxCost) * CostComparisonChartWidth, 1)),
                BarOpacity = 0.65d,
            },
        };

        CostComparisonItemsControl.ItemsSource = items;
        CostComparisonItemsControl.IsVisible = true;
        CostComparisonEmptyText.IsVisible = false;
    }

    private void BindSalesByCustomerChart(IReadOnlyList<ControlPanelSalesByCustomerRow> rows)
    {
        // This chart uses the same maximum, filter and minimum-width scaling as the cost-by-type
        // chart, with a base width of 260.
        var maxAmount = rows.Count == 0 ? 0d : rows.Max(x => x.TotalAmount);
        var items = rows
            .Where(x => x.TotalAmount > 0)
            .Select(x => new ControlPanelChartBarItem
            {
                Label = x.CustomerName,
                ShortLabel = ShortenLabel(x.CustomerName, 24),
                ValueText = FormatMoney(x.TotalAmount, x.Currency),
                BarWidth = maxAmount <= 0d ? 0d : Math.Max(18d, Math.Round((x.TotalAmount / maxAmount) * CustomerSalesChartWidth, 1)),
                BarOpacity = 1,
            })
            .ToList();

        CustomerSalesItemsControl.ItemsSource = items;
        CustomerSalesItemsControl.IsVisible = items.Count > 0;
        CustomerSalesEmptyText.IsVisible = items.Count == 0;
        // The currency label comes from the first row of the unfiltered list. It is shown only
        // when at least one customer has a positive amount.
        SalesAnalysisCurrencyText.Text = items.Count == 0
            ? "Varsayılan aralık: 01.01 - bugün"
            : $"Varsayılan aralık: 01.01 - bugün | Gösterim para birimi: {FormatCurrencyLabel(rows[0].Currency)}";
    }

    private void BindSalesPeriodSummary(ControlPanelSalesPeriodSummaryRow? row)
    {
        // A null summary hides the whole grid, and none of the label texts are touched.
        if (row == null)
        {
            SalesPeriodSummaryGrid.IsVisible = false;
            SalesPeriodEmptyText.IsVisible = true;
            return;
        }

        SalesCurrentMonthLabelText.Text = row.CurrentMonthLabel;
        SalesPreviousMonthLabelText.Text = row.PreviousMonthLabel;
        SalesCurrentYearLabelText.Text = row.CurrentYearLabel;
        SalesPreviousYearLabelText.Text = row.PreviousYearSamePeriodLabel;
        SalesCurrentMonthValueText.Text = FormatMoney(row.CurrentMonthTotal, row.Currency);
        SalesPreviousMonthValueText.Text = FormatMoney(row.PreviousMonthTotal, row.Currency);
        SalesCurrentYearValueText.Text = FormatMoney(row.CurrentYearTotal, row.Currency);
        SalesPreviousYearValueText.Text = FormatMoney(row.PreviousYearSamePeriodTotal, row.Currency);
        SalesPeriodSummaryGrid.IsVisible = true;
        SalesPeriodEmptyText.IsVisible = false;
    }

    private void BindRecentEvents(IReadOnlyList<ControlPanelRecentEventRow> rows)
    {
        // Each event becomes one line of text. The responsible person is appended through
        // FormatSuffix.
        var items = rows.Select(x => $"{x.DateText} {x.TimeText} | {x.EventTypeLabel} | {x.PartiNo}{FormatSuffix(x.ResponsiblePerson)}").ToList();
        RecentEventsListBox.ItemsSource = items;
        RecentEventsEmptyText.IsVisible = items.Count == 0;
        RecentEventsListBox.IsVisible = items.Count > 0;
    }

    private void BindUpcomingTasks(IReadOnlyList<ControlPanelUpcomingTaskRow> rows)
    {
        // Sorting by days remaining puts overdue tasks (negative values) first. For example, -3
        // gives "Gecikme: 3 gün", 0 gives "Bugün" and 5 gives "5 gün kaldı".
        var items = rows
            .OrderBy(x => x.DaysRemaining)
            .Select(x =>
            {
                var label = x.DaysRemaining < 0 ? $"Gecikme: {Math.Abs(x.DaysRemaining)} gün" :
                    x.DaysRemaining == 0 ? "Bugün" : $"{x.DaysRemaining} gün kaldı";
                return $"{x.TaskTypeLabel} | {x.PlanNo} | {x.CropLabel} | {x.DueDateText} | {label}";
            })
            .ToList();

        UpcomingTasksListBox.ItemsSource = items;
        UpcomingTasksEmptyText.IsVisible = items.Count == 0;
        UpcomingTasksListBox.IsVisible = items.Count > 0;
    }

    private void BindCriticalStocks(IReadOnlyList<ControlPanelStockWarningRow> rows)
    {
        // Each line shows the item, its lot, its depot and the quantity with its unit. When there
        // is no depot name, FormatNullable writes "Depo yok" instead.
        var items = rows.Select(x => $"{x.ItemName}{FormatLot(x.LotNo)} | {FormatNullable(x.DepotName, "Depo yok")} | {FormatNumber(x.Quantity)} {x.Unit}").ToList();
        CriticalStocksListBox.ItemsSource = items;
        CriticalStocksEmptyText.IsVisible = items.Count == 0;
        CriticalStocksListBox.IsVisible = items.Count > 0;
    }

    private void BindExpiringLots(IReadOnlyList<ControlPanelExpiringLotRow> rows)
    {
        // The remaining-days text comes from BuildDaysLabel, and the expiry date is shown as
        // supplied.
        var items = rows.Select(x => $"{x.ItemName}{FormatLot(x.LotNo)} | {FormatNullable(x.DepotName, "Depo yok")} | {x.ExpireDateText} | {BuildDaysLabel(x.DaysRemaining)}").ToList();
        ExpiringLotsListBox.ItemsSource = items;
        ExpiringLotsEmptyText.IsVisible = items.Count == 0;
        ExpiringLotsListBox.IsVisible = items.Count > 0;
    }

    private void BindWarnings(IReadOnlyList<ControlPanelWarningRow> quarantineWarnings, IReadOnlyList<ControlPanelWarningRow> pesticideWarnings)
    {
        // Quarantine warnings are listed before pesticide warnings, and the combined list is cut
        // to 10. With ten or more quarantine warnings, no pesticide warning is shown.
        var items = quarantineWarnings.Select(x => $"Karantina | {x.Title} | {x.Subtitle}{FormatDueDate(x.DueDateText)}")
            .Concat(pesticideWarnings.Select(x => $"Pestisit | {x.Title} | {x.Subtitle}{FormatDueDate(x.DueDateText)}"))
            .Take(10)
            .ToList();

        WarningsListBox.ItemsSource = items;
        WarningsEmptyText.IsVisible = items.Count == 0;
        WarningsListBox.IsVisible = items.Count > 0;
    }
}
