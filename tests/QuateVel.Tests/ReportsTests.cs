/*
 * Headless Avalonia UI tests for the reporting features: the control panel's counters, lists and
 * charts, its Excel and PDF analysis exports, the Excel, PDF and print exports of a module list,
 * and the period switch of a comparison panel. Each test starts from `TestSetup.FreshDataFolder()`
 * and seeds rows straight into SQLite through Dapper. It then hosts a module view with
 * `TestUi.Host` and polls with `TestUi.WaitUntil` until the view's asynchronous load shows data.
 * Exports are steered by `SaveDialogAnswer.Answer`, which chooses the file the save dialog
 * returns. The written files are read back with ClosedXML and PdfPig, and `TestUi.CloseAll` in
 * each `finally` closes the windows.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Controls;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;
using UglyToad.PdfPig;
using Xunit;

namespace QuateVel.Tests;

public class ReportsTests
{
    /// <summary>
    /// Signed-in user passed to the control panel view; it has the `UserRole.Yonetici` role.
    /// </summary>
    private static readonly AuthenticatedUser Admin = new(1, "Yönetici", "admin", UserRole.Yonetici, null);
    /// <summary>
    /// Writes a date as year-month-day, the form used by most seeded date columns and by
    /// `SeedControlPanel`'s expected counts.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// Writes a date as day.month.year. Only the `ProductionPlanItems` sowing and harvest dates are
    /// seeded in this form, so the counters are expected to read it as well.
    /// </summary>
    private static string Tr(DateTime d) => d.ToString("dd.MM.yyyy");

    /// <summary>
    /// Returns a new unique path in a shared temp subfolder without creating the file.
    /// `CreateDirectory` does nothing when the folder already exists, so repeated calls are
    /// harmless.
    /// </summary>
    private static string TempFile(string extension)
    {
        var dir = Path.Combine(Path.GetTempPath(), "quatevel-tests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Opens a fresh connection for each statement and disposes it right after, so every seed
    /// insert is written before the view under test reads the database.
    /// </summary>
    private static void Exec(string sql, object? args = null)
    {
        using var con = TestSetup.Db();
        con.Execute(sql, args);
    }

    /// <summary>
    /// Reads a named `TextBlock`. The null-forgiving operator means a missing control fails the
    /// test with an exception.
    /// </summary>
    private static string? Text(Control view, string name) => view.FindControl<TextBlock>(name)!.Text;

    /// <summary>
    /// Turns a named `ItemsControl`'s items into their `ToString` text. An unset `ItemsSource`
    /// yields an empty list, so polling on `Count` stays false rather than throwing.
    /// </summary>
    private static List<string> Items(Control view, string name) =>
        view.FindControl<ItemsControl>(name)!.ItemsSource?.Cast<object>().Select(x => x.ToString()!).ToList() ?? [];

    /// <summary>
    /// Seeds one case for each control panel counter. Plan items: PL-1 has sowing in 2 days, which
    /// gives one upcoming task. PL-2 is `InProgress` with harvest 5 days ago, which gives one
    /// delayed plan. Actual quantities total 250+250 of 1000+1000 planned, the 25% the view should
    /// show. Stock lot L-1 holds 3 kg and expires in 10 days, while L-2 holds 50 kg with no expiry.
    /// Events cost 400+100 this year and 250 on January 1st of last year.
    /// </summary>
    private static void SeedControlPanel()
    {
        var today = DateTime.Today;
        // The "s" format gives a sortable ISO timestamp, used for every creation-time column.
        var now = DateTime.Now.ToString("s");
        Exec("INSERT INTO Musteriler (FirmaAdi, OlusturmaTarihi) VALUES ('Yeşil Bahçe', @now), ('Mavi Fidan', @now)", new { now });
        Exec("INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, Durum, OlusturmaTarihi) VALUES ('P-001', @d, 'Domates', 'Tohum', 'Aktif', @now)", new { d = Iso(today), now });
        Exec(@"INSERT INTO ProductionPlans (PlanNo, Name, StartDate, Status, CreatedAtUtc) VALUES
               ('PL-1', 'Bahar', @d, 'Active', @now), ('PL-2', 'Yaz', @d, 'Active', @now), ('PL-3', 'Kış', @d, 'Completed', @now)", new { d = Iso(today), now });
        Exec(@"INSERT INTO ProductionPlanItems (PlanId, CropName, SourceType, PlannedQuantity, Unit, PlannedSowingDate, PlannedHarvestDate, ActualQuantity, Status, Priority, CreatedAtUtc) VALUES
               (1, 'Domates', 'Tohum', 1000, 'Adet', @soon, @later, 250, 'Planned', 'Normal', @now),
               (2, 'Biber', 'Tohum', 1000, 'Adet', NULL, @past, 250, 'InProgress', 'Normal', @now)",
            new { soon = Tr(today.AddDays(2)), later = Tr(today.AddDays(60)), past = Tr(today.AddDays(-5)), now });
        // The third event falls in the previous year, so it feeds the "previous period" cost (250)
        // rather than the current one (500).
        Exec(@"INSERT INTO UretimOlaylari (PartiId, OlayTuru, Tarih, Durum, Maliyet, ParaBirimi, KayitTarihi, AktifMi) VALUES
               (1, 'Ilaclama', @d, 'Kesin', 400, 'TRY', @now, 1), (1, 'Gubreleme', @d, 'Kesin', 100, 'TRY', @now, 1),
               (1, 'Olcum', @lastYear, 'Kesin', 250, 'TRY', @now, 1)",
            new { d = Iso(today), lastYear = $"{today.Year - 1}-01-01", now });
        Exec("INSERT INTO StockItems (Name, Category, Unit, CreatedAtUtc) VALUES ('Gübre NPK', 'Gubre', 'kg', @now)", new { now });
        // Only L-1 is low in quantity and near expiry, so it alone should count as critical and
        // expiring.
        Exec(@"INSERT INTO StockLots (StockItemId, LotNo, CurrentQuantity, Unit, ExpireDate, CreatedAtUtc) VALUES
               (1, 'L-1', 3, 'kg', @soon, @now), (1, 'L-2', 50, 'kg', NULL, @now)", new { soon = Iso(today.AddDays(10)), now });
        Exec("INSERT INTO Depolar (Ad, Tur, OlusturmaTarihi) VALUES ('Ana Depo', 'Soğuk', @now)", new { now });
        // S-1 has a total of 1500 and is still being prepared, so it is expected both as a sale
        // and as a pending shipment. S-2 has a NULL total, which must not break the sales sums.
        Exec(@"INSERT INTO Satislar (PartiId, MusteriId, DepoId, SatisNo, Tarih, Miktar, Birim, ToplamTutar, ParaBirimi, SatisDurumu, AktifMi) VALUES
               (1, 1, 1, 'S-1', @d, 10, 'Adet', 1500, 'TRY', 'Hazırlanıyor', 1),
               (1, 2, 1, 'S-2', @d, 5, 'Adet', NULL, 'TRY', 'Tamamlandı', 1)", new { d = Iso(today) });
    }

    [AvaloniaFact]
    public async Task ControlPanel_ShowsCountersListsAndChartsFromTheDatabase()
    {
        TestSetup.FreshDataFolder();
        SeedControlPanel();
        var view = new ControlPanelModuleView(Admin);
        var host = TestUi.Host(view);
        try
        {
            // Sales are the last list expected to fill, so waiting for them means the load has
            // finished. On timeout, the message taken from the host explains the failure.
            Assert.True(await TestUi.WaitUntil(() => Items(view, "SalesListBox").Count > 0), await TestUi.TakeMessageAsync(host, 500));

            // Two of the three plans are `Active`; PL-3 is `Completed`.
            Assert.Equal("2", Text(view, "ActivePlanCountText"));
            Assert.Equal("1", Text(view, "DelayedPlanCountText"));
            Assert.Equal("1", Text(view, "UpcomingTaskCountText"));
            Assert.Equal("1", Text(view, "DelayedEventCountText"));
            Assert.Equal("1", Text(view, "CriticalStockCountText"));
            // 500 actual of 2000 planned is 25%, shown with the percent sign first.
            Assert.Equal("%25", Text(view, "CompletionRateText"));
            // All three events are listed, including last year's.
            Assert.Equal(3, Items(view, "RecentEventsListBox").Count);
            Assert.Contains(Items(view, "UpcomingTasksListBox"), x => x.Contains("PL-1") && x.Contains("2 gün kaldı"));
            Assert.Contains("Gübre NPK | Lot: L-1", Assert.Single(Items(view, "CriticalStocksListBox")));
            Assert.Contains("10 gün kaldı", Assert.Single(Items(view, "ExpiringLotsListBox")));
            Assert.Contains(Items(view, "SalesListBox"), x => x.StartsWith("Satış | S-1 | Yeşil Bahçe") && x.Contains("1.500 TL"));
            Assert.Contains(Items(view, "SalesListBox"), x => x.StartsWith("Sevkiyat Bekliyor | S-1"));
            Assert.Equal("Demo | Demo modu etkin.", Text(view, "LicenseStatusText"));

            // Chart labels are not named controls, so every `TextBlock` in the logical tree is
            // collected and searched for the amounts.
            var shown = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("400 TL", shown);
            Assert.Contains("250 TL", shown);
            Assert.Contains("1.500 TL", shown);

            // Adds eight more 1 kg lots. With L-1 that makes nine small lots, while L-2 stays
            // above the threshold. The count is then read from the repository directly, so the
            // figure goes past anything a list on screen might cap.
            for (var lot = 3; lot <= 10; lot++)
                Exec("INSERT INTO StockLots (StockItemId, LotNo, CurrentQuantity, Unit, CreatedAtUtc) VALUES (1, @LotNo, 1, 'kg', @Now)", new { LotNo = $"L-{lot}", Now = DateTime.Now.ToString("s") });
            Assert.Equal(9, (await new ControlPanelRepository().GetSummaryAsync()).CriticalStockCount);
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ControlPanel_AnalysisExportsHoldSummaryChartAndRows()
    {
        TestSetup.FreshDataFolder();
        SeedControlPanel();
        var path = TempFile(".xlsx");
        // Makes the next save dialog return this path, so the export writes to a file the test can
        // open.
        SaveDialogAnswer.Answer(path);
        var view = new ControlPanelModuleView(Admin);
        var host = TestUi.Host(view);
        try
        {
            Assert.True(await TestUi.WaitUntil(() => Items(view, "SalesListBox").Count > 0));
            TestUi.Click(view, "Excel'e Aktar");
            Assert.Contains("Excel'e aktarıldı", await TestUi.TakeMessageAsync(host));

            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet(1);
            Assert.Equal("Kontrol Paneli Analiz", sheet.Name);
            Assert.Equal("Rapor Özeti", sheet.Cell(1, 1).GetString());
            // The summary total is this year's event cost, 400+100. Last year's 250 is left out.
            Assert.Equal("500 TL", sheet.Cell(3, 2).GetString());
            // The cost chart is embedded as exactly one picture.
            Assert.Single(sheet.Pictures);
            // The detail table's header sits on row 12, below the summary block and the chart.
            Assert.Equal(["Bölüm", "Gösterge", "Dönem", "Tutar", "Para Birimi", "Açıklama"],
                Enumerable.Range(1, 6).Select(c => sheet.Cell(12, c).GetString()));
            // Reads the ten rows below the header as (indicator, amount) pairs. Amounts are
            // written as plain numbers, unlike the formatted summary cell.
            var rows = Enumerable.Range(13, 10).Select(r => (Metric: sheet.Cell(r, 2).GetString(), Value: sheet.Cell(r, 4).GetString())).ToList();
            Assert.Contains(("İlaçlama", "400"), rows);
            Assert.Contains(("Önceki dönem", "250"), rows);
            Assert.Contains(("Yeşil Bahçe", "1500"), rows);

            var pdfPath = TempFile(".pdf");
            // Sets a new answer before the second export, so the PDF does not overwrite the
            // workbook.
            SaveDialogAnswer.Answer(pdfPath);
            TestUi.Click(view, "PDF'e Aktar");
            Assert.Contains("PDF olarak oluşturuldu", await TestUi.TakeMessageAsync(host));
            using var pdf = PdfDocument.Open(pdfPath);
            var first = pdf.GetPage(1);
            // PdfPig returns the text as separate words, so they are joined with spaces before the
            // phrases are matched.
            var text = string.Join(" ", first.GetWords().Select(w => w.Text));
            Assert.Contains("KONTROL PANELİ ANALİZLERİ", text);
            Assert.Contains("Analiz Özeti", text);
            Assert.Contains("Toplam Üretim Olayı Maliyeti", text);
            Assert.Contains("Maliyet 500 TL", text);
            // The current year is swapped for a fixed one, so the expected phrase does not change
            // with the date the test runs. The amount uses the Turkish decimal comma.
            Assert.Contains("Olay Türüne Göre İlaçlama 2026 | 01.01 - bugün 400,00 TL", text.Replace(DateTime.Today.Year.ToString(), "2026"));
            // The chart is drawn into the PDF as an image.
            Assert.NotEmpty(first.GetImages());
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ControlPanel_RefreshAfterDataArrivesOnAnEmptyDatabase()
    {
        TestSetup.FreshDataFolder();
        var view = new ControlPanelModuleView(Admin);
        var host = TestUi.Host(view);
        try
        {
            // With an empty database, the empty-state texts appear instead of lists and charts.
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBlock>("SalesEmptyText")!.IsVisible));
            Assert.True(view.FindControl<TextBlock>("CostComparisonEmptyText")!.IsVisible);
            Assert.Equal("0", Text(view, "ActivePlanCountText"));

            // Rows are added while the view stays open. Nothing changes on screen until "Yenile"
            // reloads it.
            SeedControlPanel();
            TestUi.Click(view, "Yenile");
            Assert.True(await TestUi.WaitUntil(() => Text(view, "ActivePlanCountText") == "2"), await TestUi.TakeMessageAsync(host, 500));
            Assert.Equal("%25", Text(view, "CompletionRateText"));
            Assert.False(view.FindControl<TextBlock>("CostComparisonEmptyText")!.IsVisible);
            // This month's sales total is S-1's 1500, because S-2 has no total.
            Assert.Equal("1.500 TL", Text(view, "SalesCurrentMonthValueText"));
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    /// <summary>
    /// Inserts numbered customers named "Firma 01", "Firma 02" and so on, all active and in the
    /// same province. The two-digit number keeps each name distinct inside the PDF text.
    /// </summary>
    private static void SeedCustomers(int count)
    {
        for (var i = 1; i <= count; i++)
        {
            Exec("INSERT INTO Musteriler (FirmaAdi, YetkiliKisi, Il, AktifMi, OlusturmaTarihi) VALUES (@name, @person, 'Antalya', 1, @now)",
                new { name = $"Firma {i:00}", person = $"Kişi {i:00}", now = DateTime.Now.ToString("s") });
        }
    }

    [AvaloniaFact]
    public async Task ModuleList_ExcelExportWritesTheListedHeaderAndRows()
    {
        TestSetup.FreshDataFolder();
        SeedCustomers(3);
        var path = TempFile(".xlsx");
        // The returned answer records the options the dialog was opened with, so the suggested
        // extension can be checked.
        var answer = SaveDialogAnswer.Answer(path);
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        try
        {
            var list = view.FindControl<ListBox>("CustomersListBox")!;
            Assert.True(await TestUi.WaitUntil(() => list.ItemCount == 3));
            // Export and print buttons live in the view's one `ReportActionsPanel`. `Single` fails
            // if there are none or several.
            var panel = view.GetLogicalDescendants().OfType<ReportActionsPanel>().Single();
            TestUi.Click(panel, "Excel'e Aktar");
            await TestUi.TakeMessageAsync(host);

            Assert.Equal("xlsx", answer.Options?.DefaultExtension);
            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet("Müşteriler");
            // The sheet is named after the module, and its header row repeats the list's column
            // titles.
            Assert.Equal(["Id", "Firma", "Yetkili"], Enumerable.Range(1, 3).Select(c => sheet.Cell(1, c).GetString()));
            var listed = list.ItemsSource!.Cast<CustomerRow>().Select(x => x.FirmaAdi).ToList();
            // Data rows 2–4 must follow the order on screen, not the insertion order.
            Assert.Equal(listed, Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 2).GetString()));
            // Row 5 is empty, so the export wrote no extra or duplicate rows.
            Assert.True(sheet.Cell(5, 1).IsEmpty());
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ModuleList_PdfExportWritesPagesWithTitleAndEveryRow()
    {
        TestSetup.FreshDataFolder();
        // Thirty rows are enough to need more than one PDF page.
        SeedCustomers(30);
        var path = TempFile(".pdf");
        SaveDialogAnswer.Answer(path);
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        try
        {
            var list = view.FindControl<ListBox>("CustomersListBox")!;
            Assert.True(await TestUi.WaitUntil(() => list.ItemCount == 30));
            TestUi.Click(view.GetLogicalDescendants().OfType<ReportActionsPanel>().Single(), "PDF'e Aktar");
            await TestUi.TakeMessageAsync(host);

            using var pdf = PdfDocument.Open(path);
            var pages = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
            Assert.True(pages.Count > 1);
            // Every page repeats the title and the column header.
            Assert.All(pages, text => Assert.Contains("MÜŞTERİLER RAPORU", text));
            Assert.All(pages, text => Assert.Contains("Firma Yetkili", text));
            // The footer numbers the pages, and on the last page it reads "n / n".
            Assert.Contains($"Sayfa {pages.Count} / {pages.Count}", pages[^1]);
            var all = string.Join(" ", pages);
            Assert.All(Enumerable.Range(1, 30), i => Assert.Contains($"Firma {i:00} Kişi {i:00}", all));
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ModuleList_PrintWritesATemporaryPdfOfTheRows()
    {
        TestSetup.FreshDataFolder();
        SeedCustomers(2);
        // Printing writes a PDF into this temp folder. Files that already existed are remembered,
        // so only the one made by this run is picked up.
        var printDir = Path.Combine(Path.GetTempPath(), "QUATEVEL", "Print");
        var before = Directory.Exists(printDir) ? Directory.GetFiles(printDir).ToHashSet() : [];
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        try
        {
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ListBox>("CustomersListBox")!.ItemCount == 2));
            TestUi.Click(view.GetLogicalDescendants().OfType<ReportActionsPanel>().Single(), "Yazdır");
            await TestUi.TakeMessageAsync(host);

            // Exactly one new file with the module's name prefix must appear.
            var printed = Assert.Single(Directory.GetFiles(printDir, "musteriler-*.pdf").Where(f => !before.Contains(f)));
            using var pdf = PdfDocument.Open(printed);
            var text = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
            Assert.Contains("MÜŞTERİLER RAPORU", text);
            Assert.Contains("Firma 01 Kişi 01", text);
            Assert.Contains("Firma 02 Kişi 02", text);
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ExportCancelledInTheSaveDialog_WritesNothingAndSaysNothing()
    {
        TestSetup.FreshDataFolder();
        SeedCustomers(2);
        // A null answer acts as a cancelled save dialog.
        var answer = SaveDialogAnswer.Answer(null);
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        try
        {
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ListBox>("CustomersListBox")!.ItemCount == 2));
            TestUi.Click(view.GetLogicalDescendants().OfType<ReportActionsPanel>().Single(), "PDF'e Aktar");
            // Waits until the dialog was actually asked, so the quiet check that follows is not
            // just early.
            Assert.True(await TestUi.WaitUntil(() => answer.Options is not null));
            // After a cancelled dialog, no status message may appear within 500 ms.
            Assert.Null(await TestUi.TakeMessageAsync(host, 500));
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public async Task ComparisonPanel_PeriodChangeRecomputesTotalsFromTheRows()
    {
        TestSetup.FreshDataFolder();
        var today = DateTime.Today;
        var now = DateTime.Now.ToString("s");
        // One supplier and one batch are seeded so the three purchases can reference them.
        Exec("INSERT INTO Tedarikciler (Ad, Tur, OlusturmaTarihi) VALUES ('Alfa Tohum', 'Tohum', @now)", new { now });
        Exec("INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, Durum, OlusturmaTarihi) VALUES ('P-001', @d, 'Domates', 'Tohum', 'Aktif', @now)", new { d = Iso(today), now });
        // Quantities 10 today, 5 yesterday and 7 a year ago. Each selectable period then has a
        // distinct current and previous total.
        Exec(@"INSERT INTO TohumAlimlari (TedarikciId, PartiId, Miktar, Birim, Tarih) VALUES
               (1, 1, 10, 'Adet', @today), (1, 1, 5, 'Adet', @yesterday), (1, 1, 7, 'Adet', @lastYear)",
            new { today = Iso(today), yesterday = Iso(today.AddDays(-1)), lastYear = Iso(today.AddYears(-1)) });

        var view = new SeedPurchasesModuleView();
        var host = TestUi.Host(view);
        try
        {
            var panel = view.FindControl<ComparisonSummaryPanel>("ComparisonPanel")!;
            // In the first, default period, only today's 10 counts and yesterday's 5 is the
            // previous value, so the difference is 5 across a single purchase.
            Assert.True(await TestUi.WaitUntil(() => Text(panel, "TotalValueText") == "10"));
            Assert.StartsWith("Önceki: 5 | Fark: 5 |", Text(panel, "TotalDetailText"));
            Assert.Equal("1", Text(panel, "CountValueText"));

            // Picks the fourth period option, which the assertions below treat as the year.
            panel.FindControl<ComboBox>("PeriodBox")!.SelectedIndex = 3;
            // Yesterday joins this year's total except on January 1st, when it falls in the
            // previous year.
            var yearTotal = 10 + (today.AddDays(-1).Year == today.Year ? 5 : 0);
            Assert.True(await TestUi.WaitUntil(() => Text(panel, "TotalValueText") == yearTotal.ToString()));
            // Last year's 7 becomes the previous value for the year period.
            Assert.StartsWith("Önceki: 7 |", Text(panel, "TotalDetailText"));
            // The largest purchase is the first inserted row, with 10.
            Assert.Equal("En büyük alım: Alım #1 (10)", Text(panel, "MaxText"));
        }
        finally
        {
            TestUi.CloseAll();
        }
    }
}
