/*
 * Fills the control panel's sales list, backup status and license status texts, and handles the
 * refresh, PDF export, Excel export and print buttons. The export and print handlers build their
 * rows, columns and summary at click time from the fields _costByTypeRows, _costComparison,
 * _salesByCustomerRows and _salesPeriodSummary, so output reflects whatever those fields held when
 * the button was pressed. Each handler stops with a message if no rows result, and otherwise
 * passes the same column set and summary to the PDF or Excel service. The static helpers turn
 * stored codes, amounts and optional strings into the Turkish display text used by both the bound
 * lists and the exported rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Core.Reporting;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ControlPanelModuleView : UserControl

{
	/// <summary>
	/// Recent sales come first and pending shipments follow, and the combined list is cut to 12
	/// entries, so shipments can be crowded out: 10 sales and 5 shipments show all 10 sales and
	/// only the first 2 shipments.
	/// </summary>
	private void BindSales(IReadOnlyList<ControlPanelSaleRow> recentSales, IReadOnlyList<ControlPanelSaleRow> pendingShipments)
	{
		List<string> items = recentSales.Select((ControlPanelSaleRow x) => $"Satış | {x.SaleNo} | {x.CustomerName} | {x.DateText} | {FormatMoney(x.TotalAmount, x.Currency)} | {x.Status}")
			.Concat(pendingShipments.Select((ControlPanelSaleRow x) => $"Sevkiyat Bekliyor | {x.SaleNo} | {x.CustomerName}{FormatDueDate(x.ShipmentDateText)} | {x.Status}"))
			.Take(12)
			.ToList();
		SalesListBox.ItemsSource = items;
		// The empty-state text and the list are toggled as opposites, so exactly one of them is
		// visible.
		SalesEmptyText.IsVisible = items.Count == 0;
		SalesListBox.IsVisible = items.Count > 0;
	}

	private void BindBackupStatus(ControlPanelBackupStatusRow row)
	{
		BackupStatusText.Text = row.StatusText;
		// Four outcomes: date and file give "Son başarılı yedek: date | file", date alone gives
		// the date line, file alone gives "Son dosya: file", and neither gives the not-found text.
		BackupDetailText.Text = (string.IsNullOrWhiteSpace(row.LastBackupDateText) ? (string.IsNullOrWhiteSpace(row.LastFileName) ? "Yedekleme bilgisi bulunamadı." : "Son dosya: " + row.LastFileName) : (string.IsNullOrWhiteSpace(row.LastFileName) ? ("Son başarılı yedek: " + row.LastBackupDateText) : ("Son başarılı yedek: " + row.LastBackupDateText + " | " + row.LastFileName)));
	}

	private void BindLicenseStatus()
	{
		global::QuateVel.Licensing.LicenseRuntimeInfo current = global::QuateVel.App.Services.AppLicenseService.Current;
		// Compares calendar dates only and clamps at zero, so an expiry two days in the past shows
		// 0 rather than -2; with no expiry date the 0 is never displayed because "-" is shown
		// instead.
		int num = (current.ExpireDate.HasValue ? Math.Max(0, (current.ExpireDate.Value.Date - DateTime.Today).Days) : 0);
		LicenseDaysRemainingText.Text = (current.ExpireDate.HasValue ? num.ToString(TrCulture) : "-");
		// When the license cannot launch, the edition is dropped and only the status text, or the
		// not-found text if that is blank, is shown.
		LicenseStatusText.Text = (current.CanLaunch ? (current.Edition + " | " + current.StatusText) : (string.IsNullOrWhiteSpace(current.StatusText) ? "Lisans bilgisi bulunamadı." : current.StatusText));
		LicenseDetailText.Text = (current.CanLaunch ? $"Firma: {FormatNullable(current.CompanyName, "-")} | Kullanıcı limiti: {current.MaxUsers} | Cihaz: {current.ActiveDeviceCount}/{current.MaxMachines}" : "Lisans bilgisi bulunamadı.");
	}

	private async void Refresh_Click(object? sender, RoutedEventArgs e)
	{
		// The handler adds no error handling of its own; it relies entirely on SafeLoadAsync.
		await this.SafeLoadAsync();
	}

	private async void ExportAnalysisPdf_Click(object? sender, RoutedEventArgs e)
	{
		// The try block also covers row building, so a failure there is reported through the same
		// error message as an export failure.
		try
		{
			IReadOnlyList<ControlPanelAnalysisExportRow> rows = BuildAnalysisExportRows();
			if (rows.Count == 0)
			{
				await ShowMessageAsync("Kontrol Paneli", "Dışa aktarılacak analiz verisi bulunmuyor.");
				return;
			}
			// The file name carries a local timestamp in yyyyMMdd-HHmmss form; the success message
			// appears only when the service returns true, and a false result ends silently.
			if (await PdfExportService.ExportAsync(this, $"kontrol-paneli-analiz-{DateTime.Now:yyyyMMdd-HHmmss}.pdf", AnalysisReportTitle, AnalysisReportSectionTitle, rows, BuildAnalysisExportColumns(), BuildAnalysisSummary()))
			{
				await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analizleri PDF olarak oluşturuldu.");
			}
		}
		catch (Exception ex)
		{
			await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analiz PDF'i oluşturulamadı: " + ex.Message);
		}
	}

	private async void ExportAnalysisExcel_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			IReadOnlyList<ControlPanelAnalysisExportRow> rows = BuildAnalysisExportRows();
			if (rows.Count == 0)
			{
				await ShowMessageAsync("Kontrol Paneli", "Dışa aktarılacak analiz verisi bulunmuyor.");
				return;
			}
			if (await ExcelExportService.ExportAsync(this, $"kontrol-paneli-analiz-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx", AnalysisWorksheetName, rows, BuildAnalysisExportColumns(), BuildAnalysisSummary()))
			{
				await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analizleri Excel'e aktarıldı.");
			}
		}
		catch (Exception ex)
		{
			await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analiz Excel'i oluşturulamadı: " + ex.Message);
		}
	}

	private async void PrintAnalysis_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			// Follows the PDF export pattern but sends the document to PrintAsync, using else-if
			// in place of an early return.
			IReadOnlyList<ControlPanelAnalysisExportRow> rows = BuildAnalysisExportRows();
			if (rows.Count == 0)
			{
				await ShowMessageAsync("Kontrol Paneli", "Yazdırılacak analiz verisi bulunmuyor.");
			}
			else if (await PdfExportService.PrintAsync(this, $"kontrol-paneli-analiz-{DateTime.Now:yyyyMMdd-HHmmss}.pdf", AnalysisReportTitle, AnalysisReportSectionTitle, rows, BuildAnalysisExportColumns(), BuildAnalysisSummary()))
			{
				await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analiz yazdırma çıktısı hazırlandı.");
			}
		}
		catch (Exception ex)
		{
			await ShowMessageAsync("Kontrol Paneli", "Kontrol paneli analiz yazdırması başlatılamadı: " + ex.Message);
		}
	}

	private async Task ShowMessageAsync(string title, string message)
	{
		// Uses the hosting window as the dialog owner when the view sits inside a Window, and
		// falls back to the ownerless overload otherwise.
		if (TopLevel.GetTopLevel(this) is Window owner)
		{
			await DialogService.ShowMessageAsync(owner, title, message);
		}
		else
		{
			await DialogService.ShowMessageAsync(title, message);
		}
	}

	/// <summary>
	/// Maps stored event-type codes to Turkish labels with a case-sensitive match; any unlisted
	/// code is returned unchanged, and null or whitespace becomes "-".
	/// </summary>
	private static string DisplayEventType(string value)
	{
		string result;
		switch (value)
		{
		case "Gubreleme":
			result = "Gübreleme";
			break;
		case "Ilaclama":
			result = "İlaçlama";
			break;
		case "BiyolojikMucadele":
			result = "Biyolojik Mücadele";
			break;
		case "BiyoteknikMucadele":
			result = "Biyoteknik Mücadele";
			break;
		case "YapayAydinlatma":
			result = "Yapay Aydınlatma";
			break;
		case "ZararliTespiti":
			result = "Zararlı Tespiti";
			break;
		case "HastalikTespiti":
			result = "Hastalık Tespiti";
			break;
		case "KarantinaKaldirma":
			result = "Karantina Kaldırma";
			break;
		case "Olcum":
			result = "Ölçüm";
			break;
		case "Gozlem":
			result = "Gözlem";
			break;
		case "Hasat":
			result = "Hasat";
			break;
		case "DepoyaGiris":
			result = "Depoya Giriş";
			break;
		case "DepodanCikis":
			result = "Depodan Çıkış";
			break;
		case "EcPhOlcumu":
			result = "EC/pH Ölçümü";
			break;
		case "BesinCozeltisiHazirlama":
			result = "Besin Çözeltisi Hazırlama";
			break;
		case "DrenajOlcumu":
			result = "Drenaj Ölçümü";
			break;
		case "TankDolumu":
			result = "Tank Dolumu";
			break;
		case "TankTemizligi":
			result = "Tank Temizliği";
			break;
		case "SubstratDegisimi":
			result = "Substrat Değişimi";
			break;
		default:
			result = (string.IsNullOrWhiteSpace(value) ? "-" : value);
			break;
		}
		return result;
	}

	/// <summary>
	/// Null, blank or short labels come back untouched. A 20-character label with maxLength 10
	/// keeps 7 characters, trims trailing spaces and adds "...". For maxLength 3 or less one
	/// character is kept, so the result can exceed maxLength.
	/// </summary>
	private static string ShortenLabel(string label, int maxLength)
	{
		if (string.IsNullOrWhiteSpace(label) || label.Length <= maxLength)
		{
			return label;
		}
		return label.Substring(0, Math.Max(1, maxLength - 3)).TrimEnd() + "...";
	}

	private static string FormatNumber(double value)
	{
		// Groups thousands and keeps at most two decimals using TrCulture's separators, dropping
		// trailing zeros: 1234.50 prints its digits as 1234.5.
		return value.ToString("#,##0.##", TrCulture);
	}

	private static string FormatMoney(double value, string currency)
	{
		return $"{value.ToString("#,##0.##", TrCulture)} {FormatCurrencyLabel(currency)}";
	}

	private static string FormatCurrencyLabel(string currency)
	{
		// "TRY" in any letter case becomes "TL"; other codes are trimmed, and null or blank
		// becomes "-".
		if (!string.Equals(currency, "TRY", StringComparison.OrdinalIgnoreCase))
		{
			return FormatNullable(currency, "-");
		}
		return "TL";
	}

	private static string FormatNullable(string? value, string fallback)
	{
		if (!string.IsNullOrWhiteSpace(value))
		{
			return value.Trim();
		}
		return fallback;
	}

	/// <summary>
	/// These suffix helpers return an empty string for missing input so callers can append them
	/// unconditionally.
	/// </summary>
	private static string FormatSuffix(string? value)
	{
		if (!string.IsNullOrWhiteSpace(value))
		{
			return " | " + value.Trim();
		}
		return string.Empty;
	}

	private static string FormatLot(string? lotNo)
	{
		if (!string.IsNullOrWhiteSpace(lotNo))
		{
			return " | Lot: " + lotNo.Trim();
		}
		return string.Empty;
	}

	private static string FormatDueDate(string? dueDateText)
	{
		if (!string.IsNullOrWhiteSpace(dueDateText))
		{
			// Unlike the other helpers, the due date text is not trimmed.
			return " | " + dueDateText;
		}
		return string.Empty;
	}

	/// <summary>
	/// 3 gives "3 gün kaldı", 0 gives "Bugün", and -2 gives "2 gün geçti".
	/// </summary>
	private static string BuildDaysLabel(int daysRemaining)
	{
		if (daysRemaining >= 0)
		{
			if (daysRemaining != 0)
			{
				return $"{daysRemaining} gün kaldı";
			}
			return "Bugün";
		}
		return $"{Math.Abs(daysRemaining)} gün geçti";
	}

	/// <summary>
	/// Row order is fixed: cost per event type, then the two cost comparison rows, then sales per
	/// customer, then four period sales rows. With both lists empty and both summaries null the
	/// result is empty, which the handlers treat as nothing to export.
	/// </summary>
	private IReadOnlyList<ControlPanelAnalysisExportRow> BuildAnalysisExportRows()
	{
		List<ControlPanelAnalysisExportRow> rows = new List<ControlPanelAnalysisExportRow>();
		string currentYearLabel = $"{DateTime.Today.Year} | 01.01 - bugün";
		// Per-type cost rows are always labelled TL and share the current-year period label.
		rows.AddRange(_costByTypeRows.Select((ControlPanelCostByTypeRow x) => new ControlPanelAnalysisExportRow("Olay Türüne Göre Maliyet", DisplayEventType(x.EventType), currentYearLabel, x.TotalCost, "TL", "Üretim olayı maliyet toplamı")));
		if (_costComparison is not null)
		{
			rows.Add(new ControlPanelAnalysisExportRow("Bu Yıl / Geçen Yıl Üretim Olayı Maliyeti", "Güncel dönem", _costComparison.CurrentPeriodLabel, _costComparison.CurrentTotalCost, "TL", "Kümülatif üretim olayı maliyeti"));
			rows.Add(new ControlPanelAnalysisExportRow("Bu Yıl / Geçen Yıl Üretim Olayı Maliyeti", "Önceki dönem", _costComparison.PreviousPeriodLabel, _costComparison.PreviousTotalCost, "TL", "Karşılaştırma dönemi üretim olayı maliyeti"));
		}
		rows.AddRange(_salesByCustomerRows.Select((ControlPanelSalesByCustomerRow x) => new ControlPanelAnalysisExportRow("Satış Analizi", x.CustomerName, currentYearLabel, x.TotalAmount, FormatCurrencyLabel(x.Currency), "Müşteri bazlı satış toplamı")));
		if (_salesPeriodSummary is not null)
		{
			rows.Add(new ControlPanelAnalysisExportRow("Dönem Satış Özeti", "Aylık toplam", _salesPeriodSummary.CurrentMonthLabel, _salesPeriodSummary.CurrentMonthTotal, FormatCurrencyLabel(_salesPeriodSummary.Currency), "Bu ay gerçekleşen satış toplamı"));
			rows.Add(new ControlPanelAnalysisExportRow("Dönem Satış Özeti", "Aylık toplam", _salesPeriodSummary.PreviousMonthLabel, _salesPeriodSummary.PreviousMonthTotal, FormatCurrencyLabel(_salesPeriodSummary.Currency), "Geçen ay gerçekleşen satış toplamı"));
			rows.Add(new ControlPanelAnalysisExportRow("Dönem Satış Özeti", "Yıllık toplam", _salesPeriodSummary.CurrentYearLabel, _salesPeriodSummary.CurrentYearTotal, FormatCurrencyLabel(_salesPeriodSummary.Currency), "Bu yılın kümülatif satış toplamı"));
			rows.Add(new ControlPanelAnalysisExportRow("Dönem Satış Özeti", "Yıllık toplam", _salesPeriodSummary.PreviousYearSamePeriodLabel, _salesPeriodSummary.PreviousYearSamePeriodTotal, FormatCurrencyLabel(_salesPeriodSummary.Currency), "Geçen yıl aynı dönemin satış toplamı"));
		}
		return rows;
	}

	/// <summary>
	/// One column set serves both the PDF and Excel paths; only the amount column is typed as
	/// currency.
	/// </summary>
	private IReadOnlyList<ExcelExportColumn<ControlPanelAnalysisExportRow>> BuildAnalysisExportColumns()
	{
		List<ExcelExportColumn<ControlPanelAnalysisExportRow>> list = new List<ExcelExportColumn<ControlPanelAnalysisExportRow>>();
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Bölüm", (ControlPanelAnalysisExportRow x) => x.Section, ExcelValueKind.Text));
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Gösterge", (ControlPanelAnalysisExportRow x) => x.Metric, ExcelValueKind.Text));
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Dönem", (ControlPanelAnalysisExportRow x) => x.Period, ExcelValueKind.Text));
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Tutar", (ControlPanelAnalysisExportRow x) => x.Value, ExcelValueKind.Currency));
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Para Birimi", (ControlPanelAnalysisExportRow x) => x.Currency, ExcelValueKind.Text));
		list.Add(new ExcelExportColumn<ControlPanelAnalysisExportRow>("Açıklama", (ControlPanelAnalysisExportRow x) => x.Note, ExcelValueKind.Text));
		return list;
	}

	private ReportAnalysisSection? BuildAnalysisSummary()
	{
		// Without a cost comparison no summary is built, and the export services receive null.
		if (_costComparison is null)
		{
			return null;
		}
		// The most expensive event type wins, and ties go to the event type code that sorts first
		// ordinally.
		ControlPanelCostByTypeRow? highestCostRow = _costByTypeRows
			.OrderByDescending((ControlPanelCostByTypeRow x) => x.TotalCost)
			.ThenBy((ControlPanelCostByTypeRow x) => x.EventType, StringComparer.Ordinal)
			.FirstOrDefault();
		// One record per event type, all dated today, labelled with the display name and formatted
		// cost.
		List<PeriodicValueRecord> records = (from x in _costByTypeRows
			select new PeriodicValueRecord(DateTime.Today, x.TotalCost, DisplayEventType(x.EventType), DisplayEventType(x.EventType) + " | " + FormatMoney(x.TotalCost, "TL"))).ToList();
		ComparisonGroupSummary? highestGroup = ((highestCostRow == null) ? null : new ComparisonGroupSummary(DisplayEventType(highestCostRow.EventType), 1, Math.Round(highestCostRow.TotalCost, 2)));
		// The record count and the per-category average are compared against 0, so any nonzero
		// value reports 100 percent change; the average is the current total over the category
		// count, e.g. 3000 over 4 types gives 750. The highest and lowest records are picked by
		// value.
		StatisticalComparisonResult result = new StatisticalComparisonResult(_costComparison.CurrentPeriodLabel, _costComparison.PreviousPeriodLabel, BuildMetric(_costComparison.CurrentTotalCost, _costComparison.PreviousTotalCost), BuildMetric(records.Count, 0.0), BuildMetric((records.Count == 0) ? 0.0 : (_costComparison.CurrentTotalCost / records.Count), 0.0), highestGroup, (from x in records
			orderby x.Deger ?? 0.0 descending
			select new ComparisonValueSummary(x.KayitEtiketi ?? x.Grup ?? "-", x.Deger ?? 0.0)).FirstOrDefault(), (from x in records
			orderby x.Deger ?? 0.0
			select new ComparisonValueSummary(x.KayitEtiketi ?? x.Grup ?? "-", x.Deger ?? 0.0)).FirstOrDefault(), true);
		return new ReportAnalysisSection("Analiz Özeti", "Toplam Üretim Olayı Maliyeti", "Kategori Başına Ortalama Maliyet", "En Yüksek Maliyetli Olay Türü", "En Yüksek Maliyetli Kayıt", result, ReportAnalysisValueKind.Currency, null, "Dönem Karşılaştırması");
	}

	private static ComparisonMetric BuildMetric(double current, double previous)
	{
		double difference = current - previous;
		// Previous 0 gives 0 percent when current is also 0 and 100 otherwise; current 150 against
		// previous 120 gives difference 30 and 25 percent. All four values are rounded to two
		// decimals.
		double changePercent = ((previous == 0.0) ? ((current == 0.0) ? 0.0 : 100.0) : (difference / previous * 100.0));
		return new ComparisonMetric(Math.Round(current, 2), Math.Round(previous, 2), Math.Round(difference, 2), Math.Round(changePercent, 2));
	}
}
