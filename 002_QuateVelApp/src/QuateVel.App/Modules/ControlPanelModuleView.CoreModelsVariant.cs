/*
 * Builds a dashboard of plan, production, cost, sales, backup and license figures, and exports the
 * same figures to an Excel workbook or a landscape A4 PDF, which can also be handed to the shell's
 * print verb. LoadControlPanel runs on load, on data context change and on Refresh. It fetches the
 * data, stores it in the loaded* fields, blanks every list with ShowPlaceholderIfEmpty, and then
 * binds tiles, lists and bar charts. Sales figures come only from production events whose
 * EventType marks a sale, and the chart helpers cache their bar rows in fields. The export methods
 * read those fields, so they show the last load; a summary is fetched only when none is stored.
 */
using QuateVel.App.Services;
using QuateVel.Core.Models;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuateVel.App.Modules;

public partial class ControlPanelModuleView : UserControl
{
	/// <summary>
	/// Snapshot from the last LoadControlPanel run. It is read by the export methods and by
	/// BuildPlannedActualFallback, so exports repeat what the screen last showed.
	/// </summary>
	private ControlPanelSummaryModel? loadedSummary;

	private IReadOnlyList<PlannedProductionModel> loadedPlannedProductions =
		Array.Empty<PlannedProductionModel>();

	/// <summary>
	/// Every sales figure in this view is filtered out of this list by EventType, so it must be
	/// assigned before any sales method runs.
	/// </summary>
	private IReadOnlyList<ProductionEventModel> loadedActualProductions =
		Array.Empty<ProductionEventModel>();

	/// <summary>
	/// Cached bar rows. The chart methods fill them during a load, and the exports turn them into
	/// rows through BuildChartRows. The cost-by-type chart returns this list as is whenever it is
	/// non-empty.
	/// </summary>
	private List<ControlPanelChartBarItem> loadedCurrentReportCostItems = [];
	private List<ControlPanelChartBarItem> loadedCostComparisonItems = [];
	private List<ControlPanelChartBarItem> loadedCustomerSalesItems = [];
	/// <summary>
	/// Written by ApplyCustomerSalesChart together with loadedCustomerSalesItems, so the three
	/// fields always describe the same set of recent sales.
	/// </summary>
	private string? loadedCustomerSalesCurrencyCode;
	private decimal loadedCustomerSalesTotal;

	public ControlPanelModuleView()
	{
		InitializeComponent();
		// Loaded and DataContextChanged both trigger a full reload, so attaching the view with a
		// new data context can run LoadControlPanel twice. Each run rebuilds everything from
		// scratch.
		Loaded += OnLoaded;
		DataContextChanged += OnDataContextChanged;
	}

	private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		LoadControlPanel();
	}

	private void OnDataContextChanged(object? sender, EventArgs e)
	{
		LoadControlPanel();
	}

	private void Refresh_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		LoadControlPanel();
	}

	private void ExportAnalysisExcel_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Any exception from building or saving the workbook is caught here and shown as a
		// message, so a failed export never reaches the caller.
		try
		{
			var filePath = ExportAnalysisToExcel();
			MessageBox.Show($"Analiz Excel'e aktarıldı.\n{filePath}", "Rapor", this);
		}
		catch (Exception ex)
		{
			MessageBox.Show($"Excel'e aktarım başarısız: {ex.Message}", "Rapor", this);
		}
	}

	private void ExportAnalysisPdf_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			var filePath = ExportAnalysisToPdf();
			MessageBox.Show($"Analiz PDF'e aktarıldı.\n{filePath}", "Rapor", this);
		}
		catch (Exception ex)
		{
			MessageBox.Show($"PDF'e aktarım başarısız: {ex.Message}", "Rapor", this);
		}
	}

	private void PrintAnalysis_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			var filePath = ExportAnalysisToPdf();

			// The "print" verb only takes effect with UseShellExecute, which passes the PDF to
			// whatever application the OS registers for that verb. The success message follows as
			// soon as the process starts, not when printing ends.
			var startInfo = new ProcessStartInfo
			{
				FileName = filePath,
				UseShellExecute = true,
				Verb = "print"
			};

			Process.Start(startInfo);
			MessageBox.Show($"Analiz yazıcıya gönderildi.\n{filePath}", "Rapor", this);
		}
		catch (Exception ex)
		{
			MessageBox.Show($"Yazdırma başarısız: {ex.Message}", "Rapor", this);
		}
	}

	/// <summary>
	/// Fetches all data first and then updates the UI, so a failing loader leaves the previous
	/// screen untouched.
	/// </summary>
	private void LoadControlPanel()
	{
		var summary = LoadSummary();
		var plannedProductions = LoadPlannedProductions();
		var actualProductions = LoadActualProductions();
		var backupStatus = LoadBackupStatus();
		var licenseStatus = LoadLicenseStatus();

		// These fields must be set before LoadSalesSummary, because that method reads
		// loadedActualProductions rather than taking a parameter.
		loadedSummary = summary;
		loadedPlannedProductions = plannedProductions;
		loadedActualProductions = actualProductions;

		var salesSummary = LoadSalesSummary();

		// Resets every list and empty-state text first. Each bind step below then overwrites only
		// the controls it fills.
		ShowPlaceholderIfEmpty();

		var today = DateTime.Today;

		// A plan counts as active while it has neither a realization time nor a linked production
		// event.
		var activePlans = plannedProductions.Count(x =>
			x.RealizedAt is null &&
			x.ProductionEventId is null);

		// The window is three calendar days: today, tomorrow and the day after. A null HarvestDate
		// never matches. Unlike BindUpcomingTasks, this count also requires a CropId, so the tile
		// can show fewer tasks than the list does.
		var upcomingTasks = plannedProductions.Count(x =>
			x.RealizedAt is null &&
			x.CropId != null &&
			(x.HarvestDate?.Date == today ||
			 x.HarvestDate?.Date == today.AddDays(1) ||
			 x.HarvestDate?.Date == today.AddDays(2)));

		// Every generated control is null-checked, so a layout that omits one of these named
		// elements still loads.
		if (ActivePlanCountText is not null)
			ActivePlanCountText.Text = activePlans.ToString();

		if (DelayedPlanCountText is not null)
			DelayedPlanCountText.Text = (summary?.DelayedPlanCount ?? 0).ToString();

		if (UpcomingTaskCountText is not null)
			UpcomingTaskCountText.Text = upcomingTasks.ToString();

		if (DelayedEventCountText is not null)
			DelayedEventCountText.Text = (summary?.DelayedProductionCount ?? 0).ToString();

		if (CriticalStockCountText is not null)
			CriticalStockCountText.Text = (summary?.CriticalStockCount ?? 0).ToString();

		if (LicenseDaysRemainingText is not null)
			LicenseDaysRemainingText.Text = "-";

		if (PlannedTargetText is not null)
			PlannedTargetText.Text = (summary?.PlannedTotalCost ?? 0).ToString("N2");

		if (ActualProgressText is not null)
			ActualProgressText.Text = (summary?.ActualTotalCost ?? 0).ToString("N2");

		// The completion tile shows AverageProfitMargin with a leading "%" and one decimal. For
		// example, 12.345 becomes "%12.3".
		if (CompletionRateText is not null)
			CompletionRateText.Text = "%" + (summary?.AverageProfitMargin ?? 0).ToString("N1");

		BindRecentEvents(actualProductions);
		BindUpcomingTasks(plannedProductions);
		ApplySummaryToCharts(summary, plannedProductions, actualProductions);
		// BindSales writes SalesAnalysisCurrencyText, and ApplyCustomerSalesChart then overwrites
		// it, so the customer chart's wording is what stays on screen.
		BindSales(salesSummary);
		ApplyCustomerSalesChart(salesSummary);

		// The status text is updated only when both the headline and the detail control exist.
		if (BackupStatusText is not null && BackupDetailText is not null)
		{
			BackupStatusText.Text = backupStatus.Message;
			BackupStatusText.Foreground = GetStatusBrush(backupStatus.Status);
			BackupDetailText.Text =
				$"Durum: {GetStatusLabel(backupStatus.Status)} | Dosya: {backupStatus.LatestBackupFileName} | Zaman: {FormatLocalDateTime(backupStatus.LatestBackupTimeUtc)}";
		}

		if (LicenseStatusText is not null && LicenseDetailText is not null)
		{
			LicenseStatusText.Text = licenseStatus.Message;
			LicenseStatusText.Foreground = GetStatusBrush(licenseStatus.Status);
			LicenseDetailText.Text =
				$"Plan: {licenseStatus.PlanCode} | Cihaz Kapasitesi: {licenseStatus.DeviceLimit} | Bu Cihaz Atandı: {(licenseStatus.IsCurrentDeviceAssigned ? "Evet" : "Hayır")}";
		}
	}

	/// <summary>
	/// Sorts by EventDate and then Id, newest first, and keeps ten events. An EventType of exactly
	/// "union" is titled as a merge, and every other type is titled as a split.
	/// </summary>
	private void BindRecentEvents(IEnumerable<ProductionEventModel> actualProductions)
	{
		var source =
			actualProductions
				.OrderByDescending(x => x.EventDate)
				.ThenByDescending(x => x.Id)
				.Take(10)
				.Select(x => new RecentEventItem
				{
					Title = x.EventType == "union"
						? $"Birleştirme - {x.EventDate:dd.MM.yyyy HH:mm}"
						: $"Bölme - {x.EventDate:dd.MM.yyyy HH:mm}",
					Subtitle = BuildEventSubtitle(x)
				})
				.ToList();

		if (RecentEventsListBox is not null)
			RecentEventsListBox.ItemsSource = source;

		if (RecentEventsEmptyText is not null)
			RecentEventsEmptyText.IsVisible = source.Count == 0;
	}

	/// <summary>
	/// Lists at most 14 unrealized plans harvesting in the next three days, earliest first. Because
	/// the filter needs a HarvestDate, the PlantingDate fallback in the sort is never used for
	/// these rows.
	/// </summary>
	private void BindUpcomingTasks(IEnumerable<PlannedProductionModel> plannedProductions)
	{
		var source =
			plannedProductions
				.Where(x =>
					x.RealizedAt is null &&
					(x.HarvestDate?.Date == DateTime.Today ||
					 x.HarvestDate?.Date == DateTime.Today.AddDays(1) ||
					 x.HarvestDate?.Date == DateTime.Today.AddDays(2)))
				.OrderBy(x => x.HarvestDate ?? x.PlantingDate)
				.Take(14)
				.Select(x => new UpcomingTaskItem
				{
					Title = $"{x.PlanYear} - {x.PlanMonth:00} / {x.Id}",
					Subtitle =
						$"Hasat: {x.HarvestDate?.ToString("dd.MM.yyyy") ?? "-"} | " +
						$"Ekim: {x.PlantingDate?.ToString("dd.MM.yyyy") ?? "-"}"
				})
				.ToList();

		if (UpcomingTasksListBox is not null)
			UpcomingTasksListBox.ItemsSource = source;

		if (UpcomingTasksEmptyText is not null)
			UpcomingTasksEmptyText.IsVisible = source.Count == 0;
	}

	private void BindSales(ControlPanelChartSummary salesSummary)
	{
		// The list is rebuilt from loadedActualProductions. The summary parameter only supplies
		// the caption line.
		var source = BuildSalesItems();

		if (SalesListBox is not null)
			SalesListBox.ItemsSource = source;

		if (SalesEmptyText is not null)
			SalesEmptyText.IsVisible = source.Count == 0;

		if (SalesAnalysisCurrencyText is not null)
		{
			SalesAnalysisCurrencyText.Text =
				$"{salesSummary.ItemCount} satış kaydı | {FormatCurrency(salesSummary.TotalAmount, salesSummary.CurrencyCode)} / {salesSummary.DateLabel}";
		}
	}

	private IReadOnlyList<SalesItem> BuildSalesItems()
	{
		// Only an EventType equal to "sale" in any letter case qualifies here, with a positive
		// Amount. Events typed "sales" are counted by the summary but are not listed.
		var items = loadedActualProductions
			.Where(x =>
				(string.Equals(x.EventType, "SALE", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sale", StringComparison.OrdinalIgnoreCase))
				&& x.Amount is > 0)
			.ToList();

		if (items.Count == 0)
			return Array.Empty<SalesItem>();

		// Takes the ten most recent by OccurredAt, then by Id. Null dates sort last under
		// descending order. A sale dated today is titled as a pending shipment. When NoteText is
		// null, the subtitle starts with an empty part, such as " | 150,00 TL | Kayıt: ...".
		return items
			.OrderByDescending(x => x.OccurredAt)
			.ThenByDescending(x => x.Id)
			.Take(10)
			.Select(x => new SalesItem
			{
				Title = x.OccurredAt?.Date == DateTime.Today
					? "BUGÜN - BEKLEYEN SEVKİYAT"
					: "KAYITLI SATIŞ",
				Subtitle = string.Join(" | ",
					x.NoteText?.Trim().ToUpperInvariant() ?? "",
					$"{FormatCurrency(x.Amount ?? 0, x.Currency)} | Kayıt: {FormatLocalDateTime(x.OccurredAt)}")
			})
			.ToList();
	}

	private void ApplySummaryToCharts(
		ControlPanelSummaryModel? summary,
		IReadOnlyList<PlannedProductionModel> planned,
		IReadOnlyList<ProductionEventModel> actual)
	{
		// This must run before BuildCostByTypeItems. When no comparison rows are cached, it calls
		// ApplyDashboardCostComparison, which fills loadedCurrentReportCostItems, and
		// BuildCostByTypeItems then returns that cache.
		var reportComparison = BuildReportCostComparisonItems();

		var costByTypeItems = BuildCostByTypeItems(summary);

		// Each chart hides its items and shows its empty text when it has no rows, so the two
		// controls never show together.
		if (CostByTypeItemsControl is not null)
		{
			CostByTypeItemsControl.ItemsSource = costByTypeItems;
			CostByTypeItemsControl.IsVisible = costByTypeItems.Count > 0;
		}

		if (CostByTypeEmptyText is not null)
			CostByTypeEmptyText.IsVisible = costByTypeItems.Count == 0;

		if (CostComparisonItemsControl is not null)
		{
			CostComparisonItemsControl.ItemsSource = reportComparison;
			CostComparisonItemsControl.IsVisible = reportComparison.Count > 0;
		}

		if (CostComparisonEmptyText is not null)
			CostComparisonEmptyText.IsVisible = reportComparison.Count == 0;
	}

	/// <summary>
	/// Falls back to the summary totals when no cached rows exist. The smaller value gets the base
	/// width of 220 and the larger one scales up by the ratio. For example, planned 500 and actual
	/// 1000 give bars of 220 and 440. Both totals at or below zero give no rows.
	/// </summary>
	private IReadOnlyList<ControlPanelChartBarItem> BuildCostByTypeItems(ControlPanelSummaryModel? summary)
	{
		if (loadedCurrentReportCostItems.Count > 0)
			return loadedCurrentReportCostItems;

		var plannedCost = summary?.PlannedTotalCost ?? 0;
		var actualCost = summary?.ActualTotalCost ?? 0;

		if (plannedCost <= 0 && actualCost <= 0)
			return Array.Empty<ControlPanelChartBarItem>();

		return new[]
		{
			new ControlPanelChartBarItem
			{
				Label = "Planlanan",
				DisplayValue = plannedCost.ToString("N2"),
				BarWidth = 220 * (plannedCost <= actualCost || actualCost <= 0 ? 1 : plannedCost / actualCost)
			},
			new ControlPanelChartBarItem
			{
				Label = "Gerçekleşen",
				DisplayValue = actualCost.ToString("N2"),
				BarWidth = 220 * (actualCost <= plannedCost || plannedCost <= 0 ? 1 : actualCost / plannedCost)
			}
		};
	}

	/// <summary>
	/// Counts positive-amount events typed "sale" or "sales" in any case. The currency is the
	/// trimmed, upper-cased Currency of the most recent event that has one, with "TL" when none
	/// does. TotalAmount adds every Amount as it stands, without regard to each event's Currency.
	/// </summary>
	private ControlPanelChartSummary LoadSalesSummary()
	{
		var items = loadedActualProductions
			.Where(x =>
				(string.Equals(x.EventType, "SALE", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sale", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sales", StringComparison.OrdinalIgnoreCase))
				&& x.Amount is > 0)
			.ToList();

		if (items.Count == 0)
		{
			return new ControlPanelChartSummary(Array.Empty<ControlPanelChartBarItem>(), 0, "", 0);
		}

		var latestCurrency = items
			.OrderByDescending(x => x.OccurredAt)
			.ThenByDescending(x => x.Id)
			.Select(x => (x.Currency ?? "").Trim().ToUpperInvariant())
			.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
			?? "TL";

		// MonthlyCostItems is always empty here, so DateLabel on this summary always reads as the
		// default date range.
		return new ControlPanelChartSummary(Array.Empty<ControlPanelChartBarItem>(), items.Count, latestCurrency, items.Sum(x => x.Amount ?? 0));
	}

	/// <summary>
	/// Groups sales by calendar day and keeps the twelve latest days, each summed and formatted in
	/// the latest currency. Events without a date are grouped under DateTime.MinValue and labelled
	/// as undated. Under descending order that group comes last, so it drops out once there are
	/// more than twelve dated days.
	/// </summary>
	private IReadOnlyList<SalesPeriodSummaryItem> LoadSalesPeriodSummary()
	{
		var items = loadedActualProductions
			.Where(x =>
				(string.Equals(x.EventType, "SALE", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sale", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sales", StringComparison.OrdinalIgnoreCase))
				&& x.Amount is > 0)
			.ToList();

		if (items.Count == 0)
		{
			return Array.Empty<SalesPeriodSummaryItem>();
		}

		var latestCurrency = items
			.OrderByDescending(x => x.OccurredAt)
			.ThenByDescending(x => x.Id)
			.Select(x => (x.Currency ?? "").Trim().ToUpperInvariant())
			.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
			?? "TL";

		return items
			.GroupBy(x => x.OccurredAt?.Date ?? DateTime.MinValue.Date)
			.OrderByDescending(x => x.Key)
			.Take(12)
			.Select(group => new SalesPeriodSummaryItem
			{
				Label = group.Key == DateTime.MinValue.Date ? "Tarihli değil" : group.Key.ToString("dd.MM.yyyy"),
				Value = FormatCurrency(group.Sum(x => x.Amount ?? 0), latestCurrency)
			})
			.ToList();
	}

	/// <summary>
	/// Charts the ten most recent sales by note text. Each bar's width is its share of those ten,
	/// as a percentage clamped to the range 5–100. For example, amounts 900 and 30 give a total of
	/// 930 and widths of about 96.8 and 5, the second raised from 3.2. The total covers only these
	/// ten, not salesSummary.TotalAmount.
	/// </summary>
	private void ApplyCustomerSalesChart(ControlPanelChartSummary salesSummary)
	{
		var items = loadedActualProductions
			.Where(x =>
				(string.Equals(x.EventType, "SALE", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sale", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(x.EventType, "sales", StringComparison.OrdinalIgnoreCase))
				&& x.Amount is > 0)
			.OrderByDescending(x => x.OccurredAt)
			.ThenByDescending(x => x.Id)
			.Take(10)
			.ToList();

		// The currency for the headline comes from the sales summary, while each bar formats its
		// amount in its own event's Currency.
		var currencyCode = NormalizeCurrencyCode(salesSummary.CurrencyCode);
		var total = items.Sum(x => x.Amount ?? 0);
		var barItems =
			items
				.Select(x => new ControlPanelChartBarItem
				{
					Label = string.IsNullOrWhiteSpace(x.NoteText)
						? "Belirtilmemiş"
						: x.NoteText!.Trim().ToUpperInvariant(),
					DisplayValue = $"{FormatCurrency(x.Amount ?? 0, x.Currency)}",
					BarWidth = total <= 0
						? 0
						: Math.Clamp((x.Amount ?? 0) / total * 100m, 5, 100)
				})
				.ToList();

		// These are cached for the exports and for ApplyCustomerSalesChartVisibility, which must
		// run after this assignment.
		loadedCustomerSalesItems = barItems;
		loadedCustomerSalesCurrencyCode = currencyCode;
		loadedCustomerSalesTotal = total;

		if (CustomerSalesItemsControl is not null)
			CustomerSalesItemsControl.ItemsSource = barItems;

		ApplyCustomerSalesChartVisibility();

		if (SalesAnalysisCurrencyText is not null)
		{
			SalesAnalysisCurrencyText.Text = barItems.Count > 0
				? $"{barItems.Count} kayıt | {FormatCurrency(total, currencyCode)}"
				: "Varsayılan aralık: 01.01 - bugün";
		}
	}

	/// <summary>
	/// The period summary grid follows the customer chart's row count, not the period data. Both
	/// come from the same sale filter, so they are empty together.
	/// </summary>
	private void ApplyCustomerSalesChartVisibility()
	{
		if (CustomerSalesItemsControl is not null)
			CustomerSalesItemsControl.IsVisible = loadedCustomerSalesItems.Count > 0;

		if (CustomerSalesEmptyText is not null)
			CustomerSalesEmptyText.IsVisible = loadedCustomerSalesItems.Count == 0;

		if (SalesPeriodSummaryGrid is not null)
			SalesPeriodSummaryGrid.IsVisible = loadedCustomerSalesItems.Count > 0;

		if (SalesPeriodEmptyText is not null)
			SalesPeriodEmptyText.IsVisible = loadedCustomerSalesItems.Count == 0;
	}

	/// <summary>
	/// Uses the cached comparison rows when present; otherwise it falls back to the planned/actual
	/// pair from loadedSummary. As a side effect, it refreshes loadedCurrentReportCostItems when no
	/// comparison rows are cached.
	/// </summary>
	private IReadOnlyList<ControlPanelChartBarItem> BuildReportCostComparisonItems()
	{
		if (loadedCostComparisonItems.Count == 0)
			ApplyDashboardCostComparison(loadedSummary);

		return loadedCostComparisonItems.Count == 0 ? BuildPlannedActualFallback() : loadedCostComparisonItems;
	}

	private IReadOnlyList<ControlPanelChartBarItem> BuildCategoryComparison(IReadOnlyList<ReportCategoryCostModel> source)
	{
		if (source.Count == 0)
			return Array.Empty<ControlPanelChartBarItem>();

		// Flooring the maximum at 1 keeps the division defined when every total is zero or
		// negative. Bars scale to 220 with a minimum of 20. For example, totals 300 and 150 give
		// 220 and 110.
		var maxValue = Math.Max(source.Max(x => x.TotalCost), 1);

		return source
			.OrderByDescending(x => x.TotalCost)
			.Take(6)
			.Select(x => new ControlPanelChartBarItem
			{
				Label = EmptyToDash(x.CategoryName),
				DisplayValue = $"{x.TotalCost:N2}",
				BarWidth = Math.Max(20, 220 * x.TotalCost / maxValue)
			})
			.ToList();
	}

	/// <summary>
	/// Unlike BuildFallbackComparisonItems, this always returns two bars. A maximum of at least 1
	/// means zero totals give two minimum-width bars of 20 rather than an empty chart.
	/// </summary>
	private IReadOnlyList<ControlPanelChartBarItem> BuildPlannedActualFallback()
	{
		var plannedCost = loadedSummary?.PlannedTotalCost ?? 0;
		var actualCost = loadedSummary?.ActualTotalCost ?? 0;
		var maxValue = Math.Max(1, Math.Max(plannedCost, actualCost));

		return
		[
			new ControlPanelChartBarItem
			{
				Label = "Planlanan",
				DisplayValue = plannedCost.ToString("N2"),
				BarWidth = Math.Max(20, 220 * plannedCost / maxValue)
			},
			new ControlPanelChartBarItem
			{
				Label = "Gerçekleşen",
				DisplayValue = actualCost.ToString("N2"),
				BarWidth = Math.Max(20, 220 * actualCost / maxValue)
			}
		];
	}

	/// <summary>
	/// Copies the cached comparison rows, or the summary fallback, into
	/// loadedCurrentReportCostItems. An empty fallback therefore clears that cache.
	/// </summary>
	private void ApplyDashboardCostComparison(ControlPanelSummaryModel? summary)
	{
		IReadOnlyList<ControlPanelChartBarItem> comparison = loadedCostComparisonItems;

		if (comparison.Count == 0)
			comparison = BuildFallbackComparisonItems(summary);

		loadedCurrentReportCostItems = comparison.ToList();
	}

	/// <summary>
	/// Returns nothing when neither total is positive. That guarantees max is above zero before the
	/// divisions below. Planned 500 and actual 1000 give widths of 110 and 220, and planned 0 gives
	/// the minimum of 20.
	/// </summary>
	private IReadOnlyList<ControlPanelChartBarItem> BuildFallbackComparisonItems(
		ControlPanelSummaryModel? summary)
	{
		var planned = summary?.PlannedTotalCost ?? 0;
		var actual = summary?.ActualTotalCost ?? 0;

		if (planned <= 0 && actual <= 0)
			return Array.Empty<ControlPanelChartBarItem>();

		var max = Math.Max(planned, actual);

		return
		[
			new ControlPanelChartBarItem
			{
				Label = "Planlanan",
				DisplayValue = planned.ToString("N2"),
				BarWidth = Math.Max(20, 220 * planned / max)
			},
			new ControlPanelChartBarItem
			{
				Label = "Gerçekleşen",
				DisplayValue = actual.ToString("N2"),
				BarWidth = Math.Max(20, 220 * actual / max)
			}
		];
	}

	/// <summary>
	/// Resets every list to an empty array and shows every empty-state text, including those for
	/// critical stocks, expiring lots and warnings.
	/// </summary>
	private void ShowPlaceholderIfEmpty()
	{
		if (SalesPeriodSummaryGrid is not null)
			SalesPeriodSummaryGrid.IsVisible = false;

		if (CriticalStocksEmptyText is not null)
			CriticalStocksEmptyText.IsVisible = true;

		if (ExpiringLotsEmptyText is not null)
			ExpiringLotsEmptyText.IsVisible = true;

		if (WarningsEmptyText is not null)
			WarningsEmptyText.IsVisible = true;

		if (RecentEventsEmptyText is not null)
			RecentEventsEmptyText.IsVisible = true;

		if (UpcomingTasksEmptyText is not null)
			UpcomingTasksEmptyText.IsVisible = true;

		if (SalesEmptyText is not null)
			SalesEmptyText.IsVisible = true;

		if (CustomerSalesEmptyText is not null)
			CustomerSalesEmptyText.IsVisible = true;

		if (SalesPeriodEmptyText is not null)
			SalesPeriodEmptyText.IsVisible = true;

		if (CostByTypeEmptyText is not null)
			CostByTypeEmptyText.IsVisible = true;

		if (CostComparisonEmptyText is not null)
			CostComparisonEmptyText.IsVisible = true;

		if (RecentEventsListBox is not null)
			RecentEventsListBox.ItemsSource = Array.Empty<RecentEventItem>();

		if (UpcomingTasksListBox is not null)
			UpcomingTasksListBox.ItemsSource = Array.Empty<UpcomingTaskItem>();

		if (CriticalStocksListBox is not null)
			CriticalStocksListBox.ItemsSource = Array.Empty<CriticalStockItem>();

		if (ExpiringLotsListBox is not null)
			ExpiringLotsListBox.ItemsSource = Array.Empty<ExpiringLotItem>();

		if (WarningsListBox is not null)
			WarningsListBox.ItemsSource = Array.Empty<WarningItem>();

		if (SalesListBox is not null)
			SalesListBox.ItemsSource = Array.Empty<SalesItem>();

		if (CustomerSalesItemsControl is not null)
			CustomerSalesItemsControl.ItemsSource = Array.Empty<ControlPanelChartBarItem>();

		if (CostByTypeItemsControl is not null)
			CostByTypeItemsControl.ItemsSource = Array.Empty<ControlPanelChartBarItem>();

		if (CostComparisonItemsControl is not null)
			CostComparisonItemsControl.ItemsSource = Array.Empty<ControlPanelChartBarItem>();
	}

	/// <summary>
	/// Writes the file to the reports folder, named with the local time to the second. The analysis
	/// sheet comes first, followed by one data sheet per chart, the period summary, the plans and
	/// the events. The workbook is disposed by the using declaration after SaveAs.
	/// </summary>
	private string ExportAnalysisToExcel()
	{
		// Falls back to a fresh LoadSummary only when the view has never loaded. The other data
		// comes from the last load.
		var summary = loadedSummary ?? LoadSummary();
		var plannedProductions = loadedPlannedProductions;
		var actualProductions = loadedActualProductions;
		var salesSummary = LoadSalesSummary();
		var salesPeriodSummary = LoadSalesPeriodSummary();
		var reportCostItems = BuildChartRows(loadedCurrentReportCostItems);
		var comparisonItems = BuildChartRows(loadedCostComparisonItems);
		var customerSalesItems = BuildChartRows(loadedCustomerSalesItems);

		var exportFolder = ExportFolderPaths.GetReportsFolder();

		var filePath = Path.Combine(
			exportFolder,
			$"QuateVel_Analiz_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");

		using var workbook = new XLWorkbook();

		AddAnalysisSheet(
			workbook,
			"Analiz Özeti",
			summary,
			salesSummary,
			reportCostItems,
			comparisonItems,
			customerSalesItems,
			salesPeriodSummary,
			plannedProductions,
			actualProductions);

		AddDataSheet(
			workbook,
			"Rapor Maliyet Dağılımı",
			new[] { "Etiket", "Değer" },
			reportCostItems.Select(x => new[] { x.Label, x.Value }));

		AddDataSheet(
			workbook,
			"Planlanan - Gerçekleşen",
			new[] { "Etiket", "Değer" },
			comparisonItems.Select(x => new[] { x.Label, x.Value }));

		AddDataSheet(
			workbook,
			"Satış Analizi",
			new[] { "Etiket", "Değer" },
			customerSalesItems.Select(x => new[] { x.Label, x.Value }));

		AddDataSheet(
			workbook,
			"Satış Dönemi Özeti",
			new[] { "Dönem", "Toplam" },
			salesPeriodSummary.Select(x => new[] { x.Label, x.Value }));

		AddDataSheet(
			workbook,
			"Planlananlar",
			new[]
			{
				"Plan No",
				"Yıl",
				"Ay",
				"Ürün Kodu",
				"Ürün Adı",
				"Hedef Hasat",
				"Ekim Tarihi",
				"Hasat Tarihi",
				"Gerçekleşme",
				"Tahmini Maliyet"
			},
			plannedProductions.Select(x => new[]
			{
				x.Id.ToString(),
				x.PlanYear.ToString(),
				x.PlanMonth.ToString("00"),
				x.CropCode ?? x.CropId?.ToString() ?? "",
				x.CropName ?? "",
				x.ExpectedHarvestQty.ToString("N3"),
				x.PlantingDate?.ToString("dd.MM.yyyy") ?? "",
				x.HarvestDate?.ToString("dd.MM.yyyy") ?? "",
				x.RealizedAt?.ToString("dd.MM.yyyy HH:mm") ?? "",
				x.EstimatedCost?.ToString("N2") ?? "0,00"
			}));

		AddDataSheet(
			workbook,
			"Gerçekleşenler",
			new[]
			{
				"Olay No",
				"Tarih",
				"Alan Kodu",
				"Alan Adı",
				"Kind",
				"Ürün Kodu",
				"Ürün Adı",
				"Depo",
				"Miktar",
				"Birim",
				"Tutar Kaynağı",
				"Maliyet Değeri"
			},
			actualProductions.Select(x => new[]
			{
				x.Id.ToString(),
				x.OccurredAt?.ToString("dd.MM.yyyy HH:mm") ?? "",
				x.AreaId?.ToString() ?? "",
				"",
				"",
				x.ProductId?.ToString() ?? "",
				"",
				x.StockLocationId?.ToString() ?? "",
				x.QtyBase?.ToString("N3") ?? "",
				"",
				x.AmountSource ?? "",
				x.Amount?.ToString("N2") ?? ""
			}));

		workbook.SaveAs(filePath);

		return filePath;
	}

	/// <summary>
	/// Builds a single landscape A4 page with 2 cm margins. It holds a header with the creation
	/// time, the summary figures, four labelled sections and the overall sales block, and QuestPDF
	/// writes it straight to the timestamped path.
	/// </summary>
	private string ExportAnalysisToPdf()
	{
		var summary = loadedSummary ?? LoadSummary();
		var reportCostItems = BuildChartRows(loadedCurrentReportCostItems);
		var comparisonItems = BuildChartRows(loadedCostComparisonItems);
		var customerSalesItems = BuildChartRows(loadedCustomerSalesItems);
		var salesPeriodSummary = LoadSalesPeriodSummary();
		var salesSummary = LoadSalesSummary();

		var exportFolder = ExportFolderPaths.GetReportsFolder();

		var filePath = Path.Combine(
			exportFolder,
			$"QuateVel_Analiz_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

		Document.Create(container =>
		{
			container.Page(page =>
			{
				page.Size(PageSizes.A4.Landscape());
				page.Margin(2, Unit.Centimetre);

				page.Header().Column(col =>
				{
					col.Item().Text("Analiz Özeti")
						.FontSize(18)
						.Bold();

					col.Item().Text($"Oluşturulma: {DateTime.Now:dd.MM.yyyy HH:mm}")
						.FontSize(10)
						.FontColor("#616161");
				});

				page.Content().Column(col =>
				{
					col.Spacing(12);

					col.Item().Row(row =>
					{
						row.AutoItem().Text($"Planlanan Hedef: {summary.PlannedTotalCost:N2}");
						row.AutoItem().Element(x => x.Width(18));
						row.AutoItem().Text($"Gerçekleşen: {summary.ActualTotalCost:N2}");
					});

					col.Item().Row(row =>
					{
						row.AutoItem().Text($"Geciken Plan Kalemi: {summary.DelayedPlanCount}");
						row.AutoItem().Element(x => x.Width(18));
						row.AutoItem().Text($"Geciken Üretim Olayı: {summary.DelayedProductionCount}");
						row.AutoItem().Element(x => x.Width(18));
						row.AutoItem().Text($"Kritik Stok Sayısı: {summary.CriticalStockCount}");
					});

						col.Item().Element(x => x.Width(18));

						col.Item().Row(row =>
						{
							row.AutoItem().Text($"Başarı Oranı: %{summary.AverageProfitMargin:N1}");
						});

						col.Item().Element(x => x.Height(8));

						AddPdfSection(col, "Maliyet Raporu", reportCostItems);

					AddPdfSection(col, "Plan / Gerçekleşme Maliyet Karşılaştırma Özeti", comparisonItems);

					AddPdfSection(col, "Satış Analizi", customerSalesItems);

					AddPdfSection(col, "Dönem Satış Özeti", salesPeriodSummary.Select(x => new ChartDataRow(x.Label, x.Value)).ToList());

						col.Item().Element(x => x.Height(8));

					col.Item().Text("Genel Satış Özeti")
						.FontSize(13)
						.Bold();

					col.Item().Element(x => x.Height(4));

					// An ItemCount of zero or less prints a placeholder instead of zero totals.
					if (salesSummary.ItemCount <= 0)
					{
						col.Item().Text("Satış verisi yok.")
							.FontColor("#616161");
					}
					else
					{
						col.Item().Text($"Satış Kaydı: {salesSummary.ItemCount}");
						col.Item().Text($"Toplam Satış: {FormatCurrency(salesSummary.TotalAmount, salesSummary.CurrencyCode)}");
						col.Item().Text($"Maliyet Dönemi: {salesSummary.DateLabel}");
					}
				});
			});
		})
		.GeneratePdf(filePath);

		return filePath;
	}

	/// <summary>
	/// Appends an 8 pt gap, a bold title, a 4 pt gap and then either one bullet line per row or a
	/// grey "no data" line.
	/// </summary>
	private static void AddPdfSection(
		ColumnDescriptor section,
		string title,
		IReadOnlyList<ChartDataRow> rows)
	{
		section.Item().Element(x => x.Height(8));

		section.Item().Text(title)
			.FontSize(13)
			.Bold();

		section.Item().Element(x => x.Height(4));

		if (rows.Count == 0)
		{
			section.Item().Text("Veri yok.")
				.FontColor("#616161");
			return;
		}

		foreach (var row in rows)
			section.Item().Text($"• {row.Label}: {row.Value}");
	}

	/// <summary>
	/// Places label/value pairs in column pairs 1–2, 4–5 and 7–8, starting at row 4 below the title
	/// and timestamp rows. The row counter is passed by reference through AddNamedDataSection, so
	/// each section starts below the previous one.
	/// </summary>
	private static void AddAnalysisSheet(
		XLWorkbook workbook,
		string sheetName,
		ControlPanelSummaryModel summary,
		ControlPanelChartSummary salesSummary,
		IReadOnlyList<ChartDataRow> reportCostItems,
		IReadOnlyList<ChartDataRow> comparisonItems,
		IReadOnlyList<ChartDataRow> customerSalesItems,
		IReadOnlyList<SalesPeriodSummaryItem> salesPeriodSummary,
		IReadOnlyList<PlannedProductionModel> plannedProductions,
		IReadOnlyList<ProductionEventModel> actualProductions)
	{
		var ws = workbook.Worksheets.Add(sheetName);

		ws.Cell(1, 1).Value = "Analiz Özeti";
		ws.Cell(1, 1).Style.Font.Bold = true;
		ws.Cell(1, 1).Style.Font.FontSize = 16;

		ws.Cell(2, 1).Value = $"Oluşturulma: {DateTime.Now:dd.MM.yyyy HH:mm}";
		ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

		var row = 4;

		ws.Cell(row, 1).Value = "Planlanan Hedef";
		ws.Cell(row, 2).Value = summary.PlannedTotalCost;

		ws.Cell(row, 4).Value = "Gerçekleşen";
		ws.Cell(row, 5).Value = summary.ActualTotalCost;

		row++;

		ws.Cell(row, 1).Value = "Geciken Plan Kalemi";
		ws.Cell(row, 2).Value = summary.DelayedPlanCount;

		ws.Cell(row, 4).Value = "Geciken Üretim Olayı";
		ws.Cell(row, 5).Value = summary.DelayedProductionCount;

		ws.Cell(row, 7).Value = "Kritik Stok Sayısı";
		ws.Cell(row, 8).Value = summary.CriticalStockCount;

		row++;

		ws.Cell(row, 1).Value = "Başarı Oranı";
		ws.Cell(row, 2).Value = $"%{summary.AverageProfitMargin:N1}";

		row += 2;

		AddNamedDataSection(ws, ref row, "Rapor Maliyet Dağılımı", reportCostItems);
		AddNamedDataSection(ws, ref row, "Plan / Gerçekleşme", comparisonItems);
		AddNamedDataSection(ws, ref row, "Satış Analizi", customerSalesItems);
		AddNamedDataSection(ws, ref row, "Dönem Satış Özeti", salesPeriodSummary.Select(x => new ChartDataRow(x.Label, x.Value)).ToList());

		row++;

		ws.Cell(row, 1).Value = "Plan Analizi";
		ws.Cell(row, 1).Style.Font.Bold = true;

		row++;

		ws.Cell(row, 1).Value = "Gecikmeli Plan Sayısı";
		// These delay counts are recomputed from the loaded lists rather than taken from the
		// summary. Plans without a realization time are counted, as are events with no date or a
		// CostStatus other than "Tam".
		ws.Cell(row, 2).Value = plannedProductions.Count(x => x.RealizedAt is null);

		ws.Cell(row, 4).Value = "Gecikmeli Üretim Sayısı";
		ws.Cell(row, 5).Value = actualProductions.Count(x => x.OccurredAt == null || x.CostStatus != "Tam");

		ws.Cell(row, 7).Value = "Kritik Stok Sayısı";
		ws.Cell(row, 8).Value = summary.CriticalStockCount;

		row += 2;

		ws.Cell(row, 1).Value = "Genel Satış Özeti";
		ws.Cell(row, 1).Style.Font.Bold = true;
		ws.Cell(row, 2).Value = salesSummary.ItemCount <= 0
			? "Satış verisi yok."
			: $"{salesSummary.ItemCount} satış kaydı | {FormatCurrency(salesSummary.TotalAmount, salesSummary.CurrencyCode)} | {salesSummary.DateLabel}";

		ws.Cell(row, 2).Style.Font.Italic = true;
		ws.Cell(row, 2).Style.Font.FontColor = XLColor.Gray;

		row += 2;

		ws.Cell(row, 1).Value = "Maliyet trendi, olay tipi analizi ve daha detaylı istatistikler bu özet modülünden devam edecek.";
		ws.Cell(row, 1).Style.Font.Italic = true;
		ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
	}

	/// <summary>
	/// Advances row past the title, the header, one line per item and one blank line. For three
	/// items, row grows by 6. An empty list writes a grey italic placeholder and grows row by 4.
	/// </summary>
	private static void AddNamedDataSection(
		IXLWorksheet worksheet,
		ref int row,
		string title,
		IReadOnlyList<ChartDataRow> rows)
	{
		worksheet.Cell(row, 1).Value = title;
		worksheet.Cell(row, 1).Style.Font.Bold = true;
		row++;

		worksheet.Cell(row, 1).Value = "Etiket";
		worksheet.Cell(row, 2).Value = "Değer";
		worksheet.Range(row, 1, row, 2).Style.Font.Bold = true;
		row++;

		if (rows.Count == 0)
		{
			worksheet.Cell(row, 1).Value = "Veri yok.";
			worksheet.Cell(row, 1).Style.Font.Italic = true;
			worksheet.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
			row += 2;
			return;
		}

		foreach (var item in rows)
		{
			worksheet.Cell(row, 1).Value = item.Label;
			worksheet.Cell(row, 2).Value = item.Value;
			row++;
		}

		row++;
	}
}

/// <summary>
/// Title and Subtitle start as null!, and every builder in this view sets both before binding.
/// </summary>
public class RecentEventItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

public class UpcomingTaskItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

public class CriticalStockItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

public class ExpiringLotItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

public class WarningItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

public class SalesItem
{
	public string Title { get; set; } = null!;
	public string Subtitle { get; set; } = null!;
}

/// <summary>
/// Immutable carrier for the sales totals. DateLabel reports the number of active periods, or the
/// default range text when MonthlyCostItems is empty.
/// </summary>
internal sealed class ControlPanelChartSummary
{
	public ControlPanelChartSummary(
		IReadOnlyList<ControlPanelChartBarItem> monthlyCostItems,
		int itemCount,
		string currencyCode,
		decimal totalAmount)
	{
		MonthlyCostItems = monthlyCostItems;
		ItemCount = itemCount;
		CurrencyCode = currencyCode;
		TotalAmount = totalAmount;
	}

	public IReadOnlyList<ControlPanelChartBarItem> MonthlyCostItems { get; }
	public int ItemCount { get; }
	public string CurrencyCode { get; }
	public decimal TotalAmount { get; }
	public string DateLabel => MonthlyCostItems.Count == 0 ? "Varsayılan aralık: 01.01 - bugün" : $"{MonthlyCostItems.Count} aktif dönem";
}
