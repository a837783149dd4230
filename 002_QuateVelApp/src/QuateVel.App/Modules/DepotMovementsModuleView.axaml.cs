/*
 * Code-behind for a depot-movement screen that shows the listed rows as PDF reports and period
 * comparisons and resets the entry form. The export and print handlers both read the rows
 * currently bound to MovementsListBox, describe the same thirteen columns, and pass a summary from
 * BuildReportAnalysis to PdfExportService. RefreshComparison and BuildReportAnalysis feed rows
 * through _comparisonService with dates read by ParseDate, and both use the period currently
 * selected on ComparisonPanel, so the panel and the reports follow the same choice. User feedback
 * goes through ShowMessageAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Core.Reporting;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    /// <summary>
    /// Ten fixed movement-type options, each built from two strings; the field is static readonly,
    /// so every instance of the view shares this one array.
    /// </summary>
    private static readonly OptionItem[] MovementTypes =
    [
        new("DepoyaGiris", "Depoya Giriş"),
        new("DepodanCikis", "Depodan Çıkış"),
        new("DepolarArasiTransfer", "Depolar Arası Transfer"),
        new("KarantinaDeposuGiris", "Karantina Deposu Giriş"),
        new("KarantinaDeposuCikis", "Karantina Deposu Çıkış"),
        new("SevkiyatHazirlama", "Sevkiyat Hazırlama"),
        new("IadeGiris", "İade Giriş"),
        new("FireCikis", "Fire Çıkış"),
        new("ImhaCikis", "İmha Çıkış"),
        new("Diger", "Diğer")
    ];

    /// <summary>
    /// Being async void, an exception that escaped this handler could not be awaited by any caller,
    /// so the whole body sits in try/catch and failures become a message instead.
    /// </summary>
    private async void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A null ItemsSource gives an empty list rather than an exception; an item that is not
            // a DepotMovementRow makes Cast throw, which the catch below reports.
            var data = MovementsListBox.ItemsSource?.Cast<DepotMovementRow>().ToList() ?? [];
            var columns = new[]
            {
                new ExcelExportColumn<DepotMovementRow>("Parti", x => x.PartiNo),
                new ExcelExportColumn<DepotMovementRow>("Hareket Türü", x => x.HareketTuruGorunen),
                new ExcelExportColumn<DepotMovementRow>("Depo", x => x.DepoAd),
                new ExcelExportColumn<DepotMovementRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                new ExcelExportColumn<DepotMovementRow>("Saat", x => x.Saat),
                new ExcelExportColumn<DepotMovementRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                new ExcelExportColumn<DepotMovementRow>("Birim", x => x.Birim),
                new ExcelExportColumn<DepotMovementRow>("Kaynak Depo", x => x.KaynakDepoAd),
                new ExcelExportColumn<DepotMovementRow>("Hedef Depo", x => x.HedefDepoAd),
                new ExcelExportColumn<DepotMovementRow>("Sorumlu", x => x.SorumluKisi),
                new ExcelExportColumn<DepotMovementRow>("Belge No", x => x.BelgeNo),
                new ExcelExportColumn<DepotMovementRow>("Durum", x => x.Durum),
                new ExcelExportColumn<DepotMovementRow>("Açıklama", x => x.Aciklama)
            };
            // The file name carries the local time to the second, so two exports within the same
            // second get the same suggested name.
            var exported = await PdfExportService.ExportAsync(this, $"depo-hareketleri-{DateTime.Now:yyyyMMdd-HHmmss}.pdf", "Depo Hareketleri Raporu",
                "Depo Hareketleri", data, columns, BuildReportAnalysis(data));
            // Only a true result brings a success message; a false result ends the handler without
            // any message.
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
            // Same data and column set as the PDF export, so a printed report matches an exported
            // one; a change to the columns has to be made in both handlers.
            var data = MovementsListBox.ItemsSource?.Cast<DepotMovementRow>().ToList() ?? [];
            var columns = new[]
            {
                new ExcelExportColumn<DepotMovementRow>("Parti", x => x.PartiNo),
                new ExcelExportColumn<DepotMovementRow>("Hareket Türü", x => x.HareketTuruGorunen),
                new ExcelExportColumn<DepotMovementRow>("Depo", x => x.DepoAd),
                new ExcelExportColumn<DepotMovementRow>("Tarih", x => x.Tarih, ExcelValueKind.Date),
                new ExcelExportColumn<DepotMovementRow>("Saat", x => x.Saat),
                new ExcelExportColumn<DepotMovementRow>("Miktar", x => x.Miktar, ExcelValueKind.Number),
                new ExcelExportColumn<DepotMovementRow>("Birim", x => x.Birim),
                new ExcelExportColumn<DepotMovementRow>("Kaynak Depo", x => x.KaynakDepoAd),
                new ExcelExportColumn<DepotMovementRow>("Hedef Depo", x => x.HedefDepoAd),
                new ExcelExportColumn<DepotMovementRow>("Sorumlu", x => x.SorumluKisi),
                new ExcelExportColumn<DepotMovementRow>("Belge No", x => x.BelgeNo),
                new ExcelExportColumn<DepotMovementRow>("Durum", x => x.Durum),
                new ExcelExportColumn<DepotMovementRow>("Açıklama", x => x.Aciklama)
            };
            var printed = await PdfExportService.PrintAsync(this, $"depo-hareketleri-{DateTime.Now:yyyyMMdd-HHmmss}.pdf", "Depo Hareketleri Raporu",
                "Depo Hareketleri", data, columns, BuildReportAnalysis(data));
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
    /// Clears the current selection and puts every input back to its start value.
    /// </summary>
    private void ResetForm()
    {
        _selectedMovement = null;
        MovementsListBox.SelectedItem = null;
        // With no batch options, index -1 leaves the box with nothing selected instead of pointing
        // past an empty list.
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        MovementTypeBox.SelectedIndex = 0;
        DepotBox.SelectedIndex = 0;
        SourceDepotBox.SelectedIndex = 0;
        TargetDepotBox.SelectedIndex = 0;
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        // The invariant culture keeps the time as a 24-hour HH:mm text whatever the machine's
        // culture is.
        TimeBox.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        AmountBox.Text = string.Empty;
        UnitBox.Text = string.Empty;
        ResponsibleBox.Text = string.Empty;
        DocumentNoBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        StatusBox.SelectedIndex = 1;
    }

    private void RefreshComparison(IReadOnlyList<DepotMovementRow> rows)
    {
        // Each row becomes a record from its parsed date, quantity, depot name and a label of the
        // form "type #Id".
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.Miktar,
            x => x.DepoAd,
            x => $"{x.HareketTuruGorunen} #{x.Id}");

        // When no records come back, the panel gets an empty-state text and Compare is never
        // called.
        if (records.Count == 0)
        {
            ComparisonPanel.SetEmpty("Karşılaştırma için tarihli depo hareketi bulunamadı.");
            return;
        }

        var result = _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod);
        ComparisonPanel.SetComparison(result, "Toplam Miktar", "Ortalama Miktar", "En çok işlem yapılan depo", "En büyük hareket", "En düşük hareket");
    }

    /// <summary>
    /// Builds the records the same way as RefreshComparison and returns null when there are none,
    /// so the PDF is made without an analysis section.
    /// </summary>
    private ReportAnalysisSection? BuildReportAnalysis(IReadOnlyList<DepotMovementRow> rows)
    {
        var records = _comparisonService.CreateRecords(
            rows,
            x => ParseDate(x.Tarih),
            x => x.Miktar,
            x => x.DepoAd,
            x => $"{x.HareketTuruGorunen} #{x.Id}");

        if (records.Count == 0)
        {
            return null;
        }

        return new ReportAnalysisSection(
            "Rapor Özeti",
            "Toplam Hareket Miktarı",
            "Ortalama Hareket",
            "En çok işlem yapılan depo",
            "En büyük işlem",
            _comparisonService.Compare(records, ComparisonPanel.SelectedPeriod),
            ReportAnalysisValueKind.Number,
            null,
            "Dönem Karşılaştırması");
    }

    private Task ShowMessageAsync(string message)
    {
        // GetTopLevel gives no Window when the view is not hosted in one, and the message is then
        // shown through the overload that takes no owner.
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            return DialogService.ShowMessageAsync(window, "Bilgi", message);
        }

        return DialogService.ShowMessageAsync("Bilgi", message);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace text. Otherwise the text is read first with
    /// Turkish culture, where a numeric date is taken day first, then with the invariant culture,
    /// where it is taken month first. Text that both fail on gives null.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose content text equals the value, case-sensitive and
    /// ordinal.
    /// </summary>
    private static void SelectComboBoxItem(ComboBox comboBox, string value)
    {
        for (var index = 0; index < comboBox.ItemCount; index++)
        {
            // Items that are not ComboBoxItem, such as plain strings, are skipped and can never be
            // selected here.
            if (comboBox.Items[index] is not ComboBoxItem item)
            {
                continue;
            }

            if (string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal))
            {
                // Stops at the first match. When nothing matches, the current selection stays as
                // it was.
                comboBox.SelectedIndex = index;
                return;
            }
        }
    }
}
