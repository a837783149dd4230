/*
 * Fills and clears the production-planning view's detail panel for one plan item row, exports the
 * `_planItems` list to Excel, PDF or a print PDF, and supplies the parsing and formatting helpers
 * the view uses. The detail panel is built from the row's own fields plus two `_repo` queries, one
 * for capacity warnings and one for plan events. The three export handlers each take a snapshot of
 * `_planItems` and pass it to a shared export service with a column list. Dialogs go through
 * `DialogService`, owned by the hosting window when there is one. The date and number helpers
 * accept Turkish-culture input first, and their exceptions carry messages prefixed with the field
 * label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    /// <summary>
    /// Every text block is set synchronously from the row before the first await, so the header,
    /// timeline, quantities and status appear before the warnings and events arrive from the
    /// repository.
    /// </summary>
    private async Task RefreshDetailPanelAsync(ProductionPlanItemRow item)
    {
        // The variety is appended only when it is non-blank, so PlanNo "P1", CropName "A" and an
        // empty variety give "P1 • A".
        DetailTitleText.Text = item.PlanNo + " • " + item.CropName + (string.IsNullOrWhiteSpace(item.VarietyName) ? string.Empty : " / " + item.VarietyName);
        DetailTimelineText.Text = $"Ekim: {DisplayOrDash(item.PlannedSowingDate)} | Çimlenme: {DisplayOrDash(item.PlannedGerminationDate)} | Şaşırtma: {DisplayOrDash(item.PlannedTransplantDate)} | Hasat: {DisplayOrDash(item.PlannedHarvestDate)} | Sevkiyat: {DisplayOrDash(item.PlannedShipmentDate)}";
        // The tr-TR culture uses '.' for grouping and ',' for decimals, so 1234.5 is shown as
        // "1.234,5". A null area shows "Seçilmedi".
        DetailQuantityText.Text = $"Planlanan: {item.PlannedQuantity.ToString("#,##0.##", CultureInfo.GetCultureInfo("tr-TR"))} {item.Unit} | Alan: {item.AreaName ?? "Seçilmedi"} | Kaynak: {item.SourceTypeLabel}";
        DetailActualText.Text = $"Gerçekleşen: {DisplayFormatter.NumberText(item.ActualQuantity, 2)} {item.Unit} | Müşteri: {item.CustomerName ?? "Bağlı müşteri yok"}";
        // The percent sign is placed before the number in the Turkish style, so a rate of 12.5
        // shows "%12,5". A null rate shows "-".
        DetailFireText.Text = $"Fire: {DisplayFormatter.NumberText(item.WasteQuantity, 2)} {item.Unit} | Fire Oranı: {(item.WasteRate.HasValue ? "%" + item.WasteRate.Value.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR")) : "-")}";
        // A delayed item replaces the status label with the fixed delay sentence, so `StatusLabel`
        // is not shown for delayed rows.
        DetailDelayText.Text = item.IsDelayed ? "Durum: Gecikmiş. Planlanan hasat/sevkiyat tarihi geçmiş." : "Durum: " + item.StatusLabel;

        // All capacity warnings are fetched and then filtered to this item's Id in memory. Each
        // kept message gets a bullet prefix.
        var warnings = (await _repo.GetCapacityWarningsAsync())
            .Where(x => x.PlanItemId == item.Id)
            .Select(x => "• " + x.WarningMessage)
            .ToList();

        // Warnings go one per line; an empty list shows a "no warning" placeholder instead of a
        // blank block.
        DetailWarningsText.Text = warnings.Count == 0 ? "Risk / Darboğaz uyarısı yok." : string.Join(Environment.NewLine, warnings);

        // The events are materialized into a list before being bound to the ListBox.
        var events = await _repo.GetPlanEventsAsync(item.Id);
        PlanEventsListBox.ItemsSource = events.ToList();

        DetailNotesText.Text = string.IsNullOrWhiteSpace(item.Notes) ? "Not: -" : "Not: " + item.Notes;
    }

    /// <summary>
    /// Returns the panel to its "no selected plan item" state. The event list is bound to an empty
    /// array rather than null, matching the list type that `RefreshDetailPanelAsync` binds.
    /// </summary>
    private void ResetDetailPanel()
    {
        DetailTitleText.Text = "Seçili plan kalemi yok.";
        DetailTimelineText.Text = string.Empty;
        DetailQuantityText.Text = string.Empty;
        DetailActualText.Text = string.Empty;
        DetailFireText.Text = string.Empty;
        DetailDelayText.Text = string.Empty;
        DetailWarningsText.Text = string.Empty;
        PlanEventsListBox.ItemsSource = Array.Empty<ProductionPlanEventRow>();
        DetailNotesText.Text = string.Empty;
    }

    /// <summary>
    /// Runs as an async void event handler, so the try/catch is what keeps export errors from
    /// escaping; any exception is shown to the user as a message instead.
    /// </summary>
    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // `ToList` copies the current items, so changes to `_planItems` while the export is
            // awaited do not alter what is written.
            var data = _planItems.ToList();
            // The file name carries a local timestamp to the second. The Excel export gets 17
            // columns, including plan name, customer, unit, sowing and transplant dates, actual
            // quantity and waste, which the PDF and print column lists leave out.
            var saved = await ExcelExportService.ExportAsync(
                this,
                $"uretim-planlama-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "ÜretimPlanlama",
                data,
                [
                    new ExcelExportColumn<ProductionPlanItemRow>("Plan No", x => x.PlanNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Plan Adı", x => x.PlanName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Ürün", x => x.CropName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Çeşit", x => x.VarietyName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Alan", x => x.AreaName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Müşteri", x => x.CustomerName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Planlanan Miktar", x => x.PlannedQuantity, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionPlanItemRow>("Birim", x => x.Unit, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Ekim Tarihi", x => x.PlannedSowingDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Şaşırtma Tarihi", x => x.PlannedTransplantDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Hasat Tarihi", x => x.PlannedHarvestDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Sevkiyat Tarihi", x => x.PlannedShipmentDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Durum", x => x.StatusLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Öncelik", x => x.PriorityLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Gecikme", x => x.DelayLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Gerçekleşen", x => x.ActualQuantity, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionPlanItemRow>("Fire", x => x.WasteQuantity, ExcelValueKind.Number)
                ],
                null);

            // A false result from the service produces no message at all; only a true result
            // confirms success.
            if (saved)
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Excel'e aktarma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the same snapshot, file-name and error-message pattern as the Excel handler, with a
    /// reduced 10-column list and an added report title and section title.
    /// </summary>
    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var data = _planItems.ToList();
            var saved = await PdfExportService.ExportAsync(
                this,
                $"uretim-planlama-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Planlama Raporu",
                "Plan Kalemleri",
                data,
                [
                    new ExcelExportColumn<ProductionPlanItemRow>("Plan No", x => x.PlanNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Ürün", x => x.CropName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Çeşit", x => x.VarietyName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Alan", x => x.AreaName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Planlanan Miktar", x => x.PlannedQuantity, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionPlanItemRow>("Hasat Tarihi", x => x.PlannedHarvestDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Sevkiyat Tarihi", x => x.PlannedShipmentDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Durum", x => x.StatusLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Öncelik", x => x.PriorityLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Gecikme", x => x.DelayLabel, ExcelValueKind.Text)
                ],
                null);

            if (saved)
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("PDF'e aktarma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Has the same columns and titles as the PDF export, but calls `PrintAsync`. On success the
    /// message tells the user that a temporary PDF was opened and that the printer is chosen in the
    /// PDF viewer.
    /// </summary>
    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var data = _planItems.ToList();
            var handled = await PdfExportService.PrintAsync(
                this,
                $"uretim-planlama-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Planlama Raporu",
                "Plan Kalemleri",
                data,
                [
                    new ExcelExportColumn<ProductionPlanItemRow>("Plan No", x => x.PlanNo, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Ürün", x => x.CropName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Çeşit", x => x.VarietyName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Alan", x => x.AreaName, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Planlanan Miktar", x => x.PlannedQuantity, ExcelValueKind.Number),
                    new ExcelExportColumn<ProductionPlanItemRow>("Hasat Tarihi", x => x.PlannedHarvestDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Sevkiyat Tarihi", x => x.PlannedShipmentDate, ExcelValueKind.Date),
                    new ExcelExportColumn<ProductionPlanItemRow>("Durum", x => x.StatusLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Öncelik", x => x.PriorityLabel, ExcelValueKind.Text),
                    new ExcelExportColumn<ProductionPlanItemRow>("Gecikme", x => x.DelayLabel, ExcelValueKind.Text)
                ],
                null);

            if (handled)
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsiniz.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Yazdırma başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// When the control's top level is a Window, that window is passed as the dialog owner;
    /// otherwise the ownerless overload is used.
    /// </summary>
    private async Task ShowMessageAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            await DialogService.ShowMessageAsync(window, "Bilgi", message);
        }
        else
        {
            await DialogService.ShowMessageAsync("Bilgi", message);
        }
    }

    /// <summary>
    /// Follows the same owner choice as `ShowMessageAsync` and returns the user's yes/no answer
    /// from the confirmation dialog.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            return await DialogService.ShowConfirmationAsync(window, "Onay", message);
        }

        return await DialogService.ShowConfirmationAsync("Onay", message);
    }

    /// <summary>
    /// A blank value throws a "cannot be empty" message and unparseable text throws "not valid".
    /// The return type is nullable, but a successful call always returns a value.
    /// </summary>
    private static DateTime? ParseRequiredDate(string? value, string fieldLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(fieldLabel + " boş olamaz.");

        var parsed = ParseDate(value);
        if (parsed == null)
            throw new InvalidOperationException(fieldLabel + " geçerli değil.");

        return parsed;
    }

    /// <summary>
    /// Unlike the required variant, blank input returns null. Text that is present but unparseable
    /// still throws.
    /// </summary>
    private static DateTime? ParseOptionalDate(string? value, string fieldLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var parsed = ParseDate(value);
        if (parsed == null)
            throw new InvalidOperationException(fieldLabel + " geçerli değil.");

        return parsed;
    }

    /// <summary>
    /// tr-TR is tried first, so day-first input that tr-TR accepts never reaches the invariant
    /// fallback. Only text rejected by both cultures gives null. `.Date` drops any time-of-day
    /// part.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var tr))
            return tr.Date;

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv))
            return inv.Date;

        return null;
    }

    /// <summary>
    /// Blank input gives null. Commas become dots and the text is parsed with invariant culture, so
    /// "12,5" becomes 12.5. Text with both separators, such as "1.234,5", becomes "1.234.5" and is
    /// rejected. Zero is accepted; negatives throw.
    /// </summary>
    private static double? ParseOptionalDouble(string? value, string fieldLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!double.TryParse(NormalizeNumber(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
            throw new InvalidOperationException(fieldLabel + " geçerli bir sayı olmalıdır.");

        return parsed;
    }

    /// <summary>
    /// Null is treated as an empty string, and surrounding whitespace is trimmed before the comma
    /// is swapped.
    /// </summary>
    private static string NormalizeNumber(string? value)
        => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Null stays null, so an empty optional date yields no text rather than a formatted
    /// placeholder.
    /// </summary>
    private static string? ToDisplayDate(DateTime? value)
        => value == null ? null : DisplayFormatter.InputDate(value.Value);

    private static string DisplayOrDash(string? value)
        => string.IsNullOrWhiteSpace(value) ? "-" : value!;

    /// <summary>
    /// Joins plan number, crop, task type label and due date with bullet separators on one line.
    /// </summary>
    private static string ToTaskText(ProductionUpcomingTaskRow row)
        => $"{row.PlanNo} • {row.CropName} • {row.TaskTypeLabel} • {row.DueDate}";

    /// <summary>
    /// Returns the first milestone, in the order sowing, germination, transplant, harvest,
    /// shipment, whose planned date is today or later, together with its operation code, event type
    /// and date. For example, with a past sowing date, no germination date and a transplant date of
    /// tomorrow, the result is ("Transplanting", "Sasirtma", tomorrow).
    /// </summary>
    private static (string Operation, string EventType, DateTime ActivityDate) DetermineSuggestedOperation(ProductionPlanItemRow item)
    {
        var today = DateTime.Today;
        var sowing = ParseDate(item.PlannedSowingDate);
        var germination = ParseDate(item.PlannedGerminationDate);
        var transplant = ParseDate(item.PlannedTransplantDate);
        var harvest = ParseDate(item.PlannedHarvestDate);
        var shipment = ParseDate(item.PlannedShipmentDate);

        // These are lifted nullable comparisons: a missing or unparseable date compares false, so
        // `.Value` is only read on a date that exists.
        if (sowing >= today)
            return ("Sowing", "Ekim", sowing.Value);

        if (germination >= today)
            return ("GerminationCheck", "CimlenmeKontrolu", germination.Value);

        if (transplant >= today)
            return ("Transplanting", "Sasirtma", transplant.Value);

        if (harvest >= today)
            return ("Harvest", "Hasat", harvest.Value);

        if (shipment >= today)
            return ("Shipment", "Sevkiyat", shipment.Value);

        // When every milestone is missing or already past, the result is an observation event
        // dated today.
        return ("Delay", "Gozlem", today);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; "Normal" and any unrecognized value both map to
    /// "Normal".
    /// </summary>
    private static string MapPriorityToProductionEvent(string priority)
        => priority switch
        {
            "Low" => "Dusuk",
            "High" => "Yuksek",
            "Critical" => "Kritik",
            _ => "Normal"
        };
}
