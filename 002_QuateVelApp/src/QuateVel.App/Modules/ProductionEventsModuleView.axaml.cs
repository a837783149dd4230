/*
 * Drives the production events form: picking a row in the list loads it into the editor, and the
 * buttons save, reset, soft-delete or export what is listed. Deleting first removes the event's
 * biological agent usage and plant health records, then cancels any depot movement that came from
 * the event and soft-deletes the event inside one SQLite transaction. The Excel, PDF and print
 * exports all use the rows currently bound to the list, the same thirteen columns and an optional
 * cost analysis. That analysis and the on-screen cost comparison are both built by
 * CreateCostRecords and compared over the panel's selected period.
 */
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Core.Reporting;
using QuateVel.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Data.Sqlite;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    /// <summary>
    /// Copies the selected row into every editor field, then loads the event's extra details by its
    /// id. The details are applied and RefreshSpecialFieldState runs only after the fixed fields
    /// are set, so that refresh sees the detail values.
    /// </summary>
    private async void EventsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null, so the handler returns and leaves the form as it was.
        if (EventsListBox.SelectedItem is not ProductionEventRow row)
            return;

        _editingId = row.Id;
        // Each option is found by id or value, and FirstOrDefault gives null when nothing matches,
        // which clears that box's selection.
        BatchBox.SelectedItem = _batchOptions.FirstOrDefault(x => x.Id == row.PartiId);
        EventTypeBox.SelectedItem = EventTypeBox.Items.OfType<OptionItem>().FirstOrDefault(x => x.Value == row.OlayTuru);
        // Runs after EventTypeBox gets its new selection, so it works from the loaded event type.
        SyncEventTypeDisplay();
        DateBox.Text = DisplayFormatter.InputDate(row.Tarih);
        TimeBox.Text = row.Saat ?? string.Empty;
        ResponsibleBox.Text = row.SorumluKisi ?? string.Empty;
        StatusBox.SelectedItem = StatusOptions.FirstOrDefault(x => x.Value == row.Durum);
        PriorityBox.SelectedItem = PriorityOptions.FirstOrDefault(x => x.Value == row.Oncelik);
        AmountBox.Text = DisplayFormatter.InputNumber(row.Miktar, 2);
        UnitBox.Text = row.Birim ?? string.Empty;
        DescriptionBox.Text = row.Aciklama ?? string.Empty;
        CostBox.Text = DisplayFormatter.InputNumber(row.Maliyet, 2);
        // A row with no stored currency shows "TRY" instead of an empty box.
        CurrencyBox.Text = row.ParaBirimi ?? "TRY";
        LocationDescriptionBox.Text = row.KonumAciklamasi ?? string.Empty;
        // Unlike the other lookups, an unmatched or missing area id falls back to AllAreasOption
        // rather than leaving the box empty.
        AreaBox.SelectedItem = _areaOptions.FirstOrDefault(x => x.Id == row.AlanId) ?? AllAreasOption;
        var details = await _repo.GetDetailsAsync(row.Id);
        await ApplySpecialDetails(details);
        RefreshSpecialFieldState();
    }

    private async void SaveEvent_Click(object? sender, RoutedEventArgs e) => await SaveAsync();

    private void NewEvent_Click(object? sender, RoutedEventArgs e) => ResetForm();

    /// <summary>
    /// Without a selected row the user gets a message and nothing is deleted.
    /// </summary>
    private async void DeleteEvent_Click(object? sender, RoutedEventArgs e)
    {
        if (EventsListBox.SelectedItem is not ProductionEventRow row)
        {
            await ShowMessageAsync("Silmek için listeden bir kayıt seç.");
            return;
        }

        // Linked usage and health records are removed before the movement and the event itself;
        // any exception in these steps is shown as a message, and the form is then not reset.
        try
        {
            await _biologicalAgentsRepository.RemoveUsageByProductionEventAsync(row.Id, true);
            await _plantHealthRepository.SoftDeleteByProductionEventAsync(row.Id);
            await SoftDeleteProductionEventWithMovementAsync(row.Id);
            // The list is reloaded before ResetForm so it no longer shows the deleted event when
            // the editor is cleared.
            await ReloadAsync();
            ResetForm();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Silme başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens its own connection and transaction and looks up the depot movement by the source name
    /// "ProductionEvents" and the event id. Cancelling that movement and soft-deleting the event
    /// are committed together. If either step throws, the transaction is disposed without a commit,
    /// and Microsoft.Data.Sqlite rolls it back.
    /// </summary>
    private async Task SoftDeleteProductionEventWithMovementAsync(long eventId)
    {
        await using var con = new SqliteConnection(DbPaths.GetConnectionString());
        await con.OpenAsync();
        await using var tx = (SqliteTransaction)await con.BeginTransactionAsync();
        // Returns null when the event has no movement, and then only the soft delete runs.
        var movement = await _depotMovementsRepository.GetMovementBySourceAsync(con, tx, "ProductionEvents", eventId);
        if (movement != null)
            await _depotMovementsRepository.CancelMovementAsync(con, tx, movement.Id);
        await _repo.SoftDeleteAsync(con, tx, eventId);
        await tx.CommitAsync();
    }

    private async void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Exports the rows bound to the list rather than running a new query; a null
            // ItemsSource gives an empty list.
            var rows = EventsListBox.ItemsSource?.Cast<ProductionEventRow>().ToList() ?? [];

            // The file name carries a local yyyyMMdd-HHmmss timestamp. The success message is
            // shown only when ExportAsync returns true; a false result shows nothing.
            if (await ExcelExportService.ExportAsync(
                this,
                $"uretim-olaylari-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
                "Üretim Olayları",
                rows,
                [
                    new("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new("Olay Türü", x => DisplayEventType(x.OlayTuru), ExcelValueKind.Text),
                    new("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new("Saat", x => x.Saat, ExcelValueKind.Text),
                    new("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new("Durum", x => x.Durum, ExcelValueKind.Text),
                    new("Öncelik", x => x.Oncelik, ExcelValueKind.Text),
                    new("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new("Birim", x => x.Birim, ExcelValueKind.Text),
                    new("Maliyet", x => x.Maliyet, ExcelValueKind.Currency),
                    new("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
            {
                await ShowMessageAsync("Excel raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Excel'e aktarma başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the same columns and analysis as the Excel export, with a separate report title and
    /// sheet heading.
    /// </summary>
    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = EventsListBox.ItemsSource?.Cast<ProductionEventRow>().ToList() ?? [];

            if (await PdfExportService.ExportAsync(
                this,
                $"uretim-olaylari-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Olayları Raporu",
                "Üretim Olayları",
                rows,
                [
                    new("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new("Olay Türü", x => DisplayEventType(x.OlayTuru), ExcelValueKind.Text),
                    new("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new("Saat", x => x.Saat, ExcelValueKind.Text),
                    new("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new("Durum", x => x.Durum, ExcelValueKind.Text),
                    new("Öncelik", x => x.Oncelik, ExcelValueKind.Text),
                    new("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new("Birim", x => x.Birim, ExcelValueKind.Text),
                    new("Maliyet", x => x.Maliyet, ExcelValueKind.Currency),
                    new("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
            {
                await ShowMessageAsync("PDF raporu başarıyla oluşturuldu.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"PDF'e aktarma başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the same arguments as the PDF export. On success the user is told that a temporary PDF
    /// was opened and that printing is done from the PDF viewer.
    /// </summary>
    private async void PrintReport_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = EventsListBox.ItemsSource?.Cast<ProductionEventRow>().ToList() ?? [];

            if (await PdfExportService.PrintAsync(
                this,
                $"uretim-olaylari-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                "Üretim Olayları Raporu",
                "Üretim Olayları",
                rows,
                [
                    new("Parti", x => x.PartiNo, ExcelValueKind.Text),
                    new("Olay Türü", x => DisplayEventType(x.OlayTuru), ExcelValueKind.Text),
                    new("Tarih", x => x.Tarih, ExcelValueKind.Date),
                    new("Saat", x => x.Saat, ExcelValueKind.Text),
                    new("Sorumlu", x => x.SorumluKisi, ExcelValueKind.Text),
                    new("Durum", x => x.Durum, ExcelValueKind.Text),
                    new("Öncelik", x => x.Oncelik, ExcelValueKind.Text),
                    new("Miktar", x => x.Miktar, ExcelValueKind.Number),
                    new("Birim", x => x.Birim, ExcelValueKind.Text),
                    new("Maliyet", x => x.Maliyet, ExcelValueKind.Currency),
                    new("Para Birimi", x => x.ParaBirimi, ExcelValueKind.Text),
                    new("Alan", x => x.AlanAd, ExcelValueKind.Text),
                    new("Açıklama", x => x.Aciklama, ExcelValueKind.Text)
                ],
                BuildReportAnalysis(rows)))
            {
                await ShowMessageAsync("Yazdırma için geçici PDF açıldı. Yazıcıyı açılan PDF görüntüleyicisinden seçebilirsin.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Yazdırma başarısız: {ex.Message}");
        }
    }


    /// <summary>
    /// Refreshes the on-screen cost comparison from the given rows. When no cost records come out,
    /// the panel shows its empty-state message instead.
    /// </summary>
    private void RefreshCostComparison(IReadOnlyList<ProductionEventRow> rows)
    {
        var records = CreateCostRecords(rows);
        if (records.Count == 0)
        {
            CostComparisonPanel.SetEmpty("Maliyet karşılaştırması için tarihli üretim olayı bulunamadı.");
            return;
        }

        // Uses the period currently selected on the panel, which BuildReportAnalysis reads as
        // well.
        var comparison = _comparisonService.Compare(records, CostComparisonPanel.SelectedPeriod);
        CostComparisonPanel.SetComparison(
            comparison,
            "Toplam Maliyet",
            "Ortalama Maliyet",
            "En yüksek maliyetli olay türü",
            "En yüksek maliyetli kayıt",
            "En düşük maliyetli kayıt",
            "TL");
    }

    /// <summary>
    /// Returns null when there are no cost records, and the export services then receive no
    /// analysis section.
    /// </summary>
    private ReportAnalysisSection? BuildReportAnalysis(IReadOnlyList<ProductionEventRow> rows)
    {
        var records = CreateCostRecords(rows);
        if (records.Count == 0) return null;
        var comparison = _comparisonService.Compare(records, CostComparisonPanel.SelectedPeriod);
        return new ReportAnalysisSection(
            "Maliyet Özeti"
            , "Toplam Üretim Olayı Maliyeti"
            , "Ortalama Olay Maliyeti"
            , "En yüksek maliyetli olay türü"
            , "En yüksek maliyetli kayıt"
            , comparison
            , ReportAnalysisValueKind.Currency
            , null
            , "Dönem Karşılaştırması");
    }

    /// <summary>
    /// Turns each row into a record with a parsed date, a non-negative cost, a group label and an
    /// item label. For example, an event with display type "Sulama" and Id 42 is grouped under
    /// "Sulama" and labelled "Sulama #42".
    /// </summary>
    private IReadOnlyList<PeriodicValueRecord> CreateCostRecords(IEnumerable<ProductionEventRow> rows) => _comparisonService
        .CreateRecords(
            rows
            , x => ParseDate(x.Tarih)
            , x => ParseNonNegativeCost(x.Maliyet)
            , x => DisplayEventType(x.OlayTuru)
            , x => $"{DisplayEventType(x.OlayTuru)} #{x.Id}");


}
