/*
 * Drives the real stock, biological agent and plant health module views in a headless window
 * against a new SQLite data folder per test. Each test prepares data through TestSetup, either by
 * direct SQL or a repository, hosts the view with TestUi.Host, fills named controls, clicks
 * buttons by their caption and reads back the message dialog. Results are then checked three ways:
 * the bound list items, the text rendered in list rows, and for plant health the linked database
 * rows. Every test ends with TestUi.CloseAll in a finally block so no window or dialog carries
 * over into the next test.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class StockAndHealthTests
{
    /// <summary>
    /// Used only to format dates as dd.MM.yyyy, the dotted form the date boxes are filled with.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Reads the bound items rather than the rendered rows; a null ItemsSource or one of another
    /// element type gives an empty list, so Assert.Single reports a count instead of throwing.
    /// </summary>
    private static List<T> Items<T>(ListBox list) => (list.ItemsSource as IEnumerable<T>)?.ToList() ?? [];

    /// <summary>
    /// Collects the text of every TextBlock rendered under the list, so it sees only rows already
    /// laid out; tests poll it with WaitUntil because rendering can lag behind the bound items.
    /// </summary>
    private static List<string?> Cells(ListBox list) =>
        list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// Several buttons share a caption, such as the two "Kaydet" buttons of the biological agents
    /// page, so index picks the nth match in logical-tree order; ElementAt throws when there are
    /// fewer matches.
    /// </summary>
    private static Button NthButton(Control view, string content, int index) =>
        view.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, content)).ElementAt(index);

    /// <summary>
    /// Returns the dialog's text after closing it, or null when no dialog appears within ten
    /// seconds, which makes the calling Assert.Equal fail with a visible null.
    /// </summary>
    private static async Task<string?> ClickAsync(Control view, Window host, string content, int index = 0)
    {
        TestUi.Click(NthButton(view, content, index));
        return await TestUi.TakeMessageAsync(host);
    }

    [AvaloniaFact]
    public async Task Stock_item_with_a_lot_is_saved_and_listed()
    {
        TestSetup.FreshDataFolder();
        // The lot form needs a depot to choose from, so one depot row is inserted straight into
        // the schema before the view loads.
        using (var con = TestSetup.Db())
            con.Execute("INSERT INTO Depolar (Ad, Tur, OlusturmaTarihi) VALUES ('Ana Depo', 'Normal', @now)", new { now = DateTime.UtcNow.ToString("O") });

        var view = new StockItemsModuleView();
        var host = TestUi.Host(view);
        try
        {
            var items = view.FindControl<ListBox>("ItemsListBox")!;
            var lots = view.FindControl<ListBox>("LotsListBox")!;
            // The combo boxes load asynchronously; typing before the single depot and a default
            // unit are present could let the load overwrite the fields.
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("LotDepotBox")!.ItemCount == 1 && view.FindControl<ComboBox>("ItemUnitBox")!.SelectedItem is not null));

            view.FindControl<TextBox>("ItemNameBox")!.Text = "Bakır Sülfat";
            view.FindControl<ComboBox>("ItemCategoryBox")!.SelectedIndex = 0;
            Assert.Equal("Stok ürünü kaydedildi.", await ClickAsync(view, host, "Kaydet"));
            var item = Assert.Single(Items<StockItemManagementRow>(items));
            // Category index 0 is expected to be stored as the code "Ilac", not as display text.
            Assert.Equal("Ilac", item.Category);

            items.SelectedItem = item;
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("LotItemBox")!.SelectedItem is not null));
            view.FindControl<TextBox>("LotNoBox")!.Text = "L-01";
            view.FindControl<ComboBox>("LotDepotBox")!.SelectedIndex = 0;
            // The comma is the decimal separator: "25,5" must come back as 25.5. No unit is typed,
            // so the "kg" checked below is the unit carried over from the item.
            view.FindControl<TextBox>("LotQuantityBox")!.Text = "25,5";
            // Typed as dd.MM.yyyy but expected back as an ISO yyyy-MM-dd string in the lot row.
            view.FindControl<TextBox>("LotExpireDateBox")!.Text = "31.12.2027";
            Assert.Equal("Stok lotu kaydedildi.", await ClickAsync(view, host, "Lot Ekle"));

            Assert.True(await TestUi.WaitUntil(() => Items<StockLotManagementRow>(lots).Count == 1));
            var lot = Items<StockLotManagementRow>(lots)[0];
            Assert.Equal(("L-01", "Ana Depo", 25.5, "kg", "2027-12-31"), (lot.LotNo, lot.DepotName, lot.CurrentQuantity, lot.Unit, lot.ExpireDate));
            Assert.True(await TestUi.WaitUntil(() => Cells(lots).Contains(lot.UpdatedAtUtc)));
            Assert.Contains("Bakır Sülfat", Cells(lots));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Stock_item_made_passive_stays_listed_with_its_passive_lots()
    {
        TestSetup.FreshDataFolder();
        var repo = new StockItemsRepository();
        // Data is built through the repository before the view exists, with the item's only lot
        // already passive when it is listed.
        var itemId = await repo.InsertItemAsync("Gübre A", "Gubre", "kg", null, null);
        var lotId = await repo.InsertLotAsync(itemId, "G-1", null, 10, "kg", null);
        await repo.SetLotActiveAsync(lotId, false);

        var view = new StockItemsModuleView();
        var host = TestUi.Host(view);
        try
        {
            var items = view.FindControl<ListBox>("ItemsListBox")!;
            Assert.True(await TestUi.WaitUntil(() => items.ItemCount == 1));
            items.SelectedIndex = 0;
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ListBox>("LotsListBox")!.ItemCount == 1));

            // Making the item passive asks for confirmation, answered with "Devam Et"; AnswerAsync
            // returns null if no dialog shows, which fails NotNull.
            TestUi.Click(view, "Pasifleştir");
            Assert.NotNull(await TestUi.AnswerAsync(host, "Devam Et"));
            Assert.True(await TestUi.WaitUntil(() => Equals(view.FindControl<Button>("ToggleItemActiveButton")!.Content, "Aktif Et")));
            // The management list keeps the passive item with Active 0, while repo.GetItemsAsync
            // is expected to return nothing once its only item is passive.
            Assert.Equal(0, Items<StockItemManagementRow>(items).Single().Active);
            Assert.Empty(await repo.GetItemsAsync());
        }
        finally { TestUi.CloseAll(); }
    }

    /// <summary>
    /// Starts each biological agent test: new data folder, view hosted, and the active product
    /// counter reading "0" as the sign that the first load finished. The product is saved with the
    /// first "Kaydet" (the product form), and the wait on LotProductBox lets the lot form refer to
    /// it.
    /// </summary>
    private static async Task<(BiologicalAgentsModuleView View, Window Host)> OpenAgentsWithProductAsync(string shelfLife)
    {
        TestSetup.FreshDataFolder();
        var view = new BiologicalAgentsModuleView();
        var host = TestUi.Host(view);
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBlock>("ActiveProductsText")!.Text == "0"));
        view.FindControl<TextBox>("ProductNameBox")!.Text = "Spidex";
        view.FindControl<TextBox>("OrganismNameBox")!.Text = "Phytoseiulus persimilis";
        view.FindControl<TextBox>("TargetPestBox")!.Text = "Kırmızı örümcek";
        view.FindControl<TextBox>("ShelfLifeBox")!.Text = shelfLife;
        Assert.Equal("Ürün kaydı başarıyla kaydedildi.", await ClickAsync(view, host, "Kaydet", 0));
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("LotProductBox")!.SelectedItem is not null));
        return (view, host);
    }

    /// <summary>
    /// Entry date is 20 days back and expiry expiresInDays from today; the second "Kaydet" (index
    /// 1) saves the lot form.
    /// </summary>
    private static async Task<string?> SaveLotAsync(BiologicalAgentsModuleView view, Window host, string lotNo, int expiresInDays)
    {
        view.FindControl<TextBox>("LotNumberBox")!.Text = lotNo;
        view.FindControl<TextBox>("EntryDateBox")!.Text = DateTime.Today.AddDays(-20).ToString("dd.MM.yyyy", Tr);
        view.FindControl<TextBox>("ExpiryDateBox")!.Text = DateTime.Today.AddDays(expiresInDays).ToString("dd.MM.yyyy", Tr);
        view.FindControl<TextBox>("LotQuantityBox")!.Text = "12";
        view.FindControl<TextBox>("LotLocationBox")!.Text = "Soğuk Oda";
        return await ClickAsync(view, host, "Kaydet", 1);
    }

    [AvaloniaFact]
    public async Task Biological_agent_lot_near_expiry_shows_status_remaining_days_and_its_row()
    {
        var (view, host) = await OpenAgentsWithProductAsync("30");
        try
        {
            // Typing only the expiry date already recomputes the derived boxes: today plus 5 days
            // gives remaining days "5" and status "Kritik", before anything is saved.
            view.FindControl<TextBox>("ExpiryDateBox")!.Text = DateTime.Today.AddDays(5).ToString("dd.MM.yyyy", Tr);
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBox>("RemainingDaysBox")!.Text == "5"));
            Assert.Equal("Kritik", view.FindControl<TextBox>("LotStatusBox")!.Text);

            Assert.Equal("Lot kaydı başarıyla kaydedildi.", await SaveLotAsync(view, host, "BA-01", 5));

            var lots = view.FindControl<ListBox>("LotsListBox")!;
            var row = Assert.Single(Items<BiologicalAgentLotRow>(lots));
            Assert.Equal((5, "Kritik"), (row.KalanGun, row.SaklamaDurumu));
            Assert.True(await TestUi.WaitUntil(() => Cells(lots).Contains("BA-01")));
            var cells = Cells(lots);
            // "Adet" is not typed by the test, so it is the unit the lot form uses by default.
            foreach (var text in new[] { "Spidex", "Phytoseiulus persimilis", "Adet", DateTime.Today.AddDays(5).ToString("dd.MM.yyyy", Tr), "5", "Kritik", "Soğuk Oda" })
                Assert.Contains(text, cells);
            Assert.Equal("1 / 0", view.FindControl<TextBlock>("CriticalLotsText")!.Text);
            Assert.Equal("1", view.FindControl<TextBlock>("ExpiringSoonText")!.Text);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Biological_agent_status_filter_and_passive_product()
    {
        var (view, host) = await OpenAgentsWithProductAsync("");
        try
        {
            // An expiry of yesterday is expected to produce the status "Süresi Geçmiş", and 40
            // days ahead "Normal".
            Assert.Equal("Lot kaydı başarıyla kaydedildi.", await SaveLotAsync(view, host, "ESKI", -1));
            // The second "Yeni" button clears the lot form so the next save inserts a second lot
            // rather than editing the first.
            TestUi.Click(NthButton(view, "Yeni", 1));
            Assert.Equal("Lot kaydı başarıyla kaydedildi.", await SaveLotAsync(view, host, "YENI", 40));
            var lots = view.FindControl<ListBox>("LotsListBox")!;
            Assert.Equal(["ESKI Süresi Geçmiş", "YENI Normal"], Items<BiologicalAgentLotRow>(lots).Select(x => x.PartiNo + " " + x.SaklamaDurumu).Order());

            // Filter index 4 is expected to leave only the lot past its expiry.
            view.FindControl<ComboBox>("StatusFilterBox")!.SelectedIndex = 4;
            TestUi.Click(view, "Filtrele");
            Assert.True(await TestUi.WaitUntil(() => Items<BiologicalAgentLotRow>(lots).Select(x => x.PartiNo).SequenceEqual(["ESKI"])));

            var products = view.FindControl<ComboBox>("ProductSelectBox")!;
            products.SelectedIndex = 0;
            // The first "Sil" acts on the selected product, which stays listed marked "[Pasif]"
            // but disappears from LotProductBox and the active counter.
            TestUi.Click(NthButton(view, "Sil", 0));
            Assert.True(await TestUi.WaitUntil(() => products.Items.OfType<object>().Select(x => x.ToString()).SequenceEqual(["Spidex (Phytoseiulus persimilis) [Pasif]"])));
            Assert.Equal(0, view.FindControl<ComboBox>("LotProductBox")!.ItemCount);
            Assert.Equal("0", view.FindControl<TextBlock>("ActiveProductsText")!.Text);
        }
        finally { TestUi.CloseAll(); }
    }

    /// <summary>
    /// Appending SELECT last_insert_rowid() to each INSERT makes ExecuteScalar return the new row
    /// id, which links the batch to its area and the view to its user. The final wait covers the
    /// area and batch boxes selecting their only entries.
    /// </summary>
    private static async Task<(PlantHealthComplianceModuleView View, Window Host)> OpenPlantHealthAsync()
    {
        TestSetup.FreshDataFolder();
        long userId;
        using (var con = TestSetup.Db())
        {
            var now = DateTime.UtcNow.ToString("O");
            userId = con.ExecuteScalar<long>("INSERT INTO Kullanicilar (AdSoyad, KullaniciAdi, SifreHash, Rol, OlusturmaTarihi) VALUES ('Ayşe Yılmaz', 'ayse', 'x', 'Yonetici', @now); SELECT last_insert_rowid();", new { now });
            var areaId = con.ExecuteScalar<long>("INSERT INTO Alanlar (Ad, Tur, OlusturmaTarihi) VALUES ('Sera 1', 'Sera', @now); SELECT last_insert_rowid();", new { now });
            con.Execute("INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, AlanId, Durum, OlusturmaTarihi) VALUES ('P-001', '2026-01-01', 'Domates', 'Tohum', @areaId, 'Aktif', @now)", new { now, areaId });
        }

        var view = new PlantHealthComplianceModuleView(new AuthenticatedUser(userId, "Ayşe Yılmaz", "ayse", UserRole.Yonetici, null));
        var host = TestUi.Host(view);
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("AreaBox")!.SelectedItem is not null && view.FindControl<ComboBox>("BatchBox")!.SelectedItem is not null));
        return (view, host);
    }

    [AvaloniaFact]
    public async Task Plant_health_application_is_saved_with_its_quarantine_record_and_safe_harvest_date()
    {
        var (view, host) = await OpenPlantHealthAsync();
        try
        {
            Assert.Equal("Domates", view.FindControl<TextBox>("ProductNameBox")!.Text);
            view.FindControl<TextBox>("UsedProductBox")!.Text = "Abamectin 18 EC";
            view.FindControl<TextBox>("PestOrDiseaseBox")!.Text = "Kırmızı örümcek";
            view.FindControl<TextBox>("UsedAmountBox")!.Text = "1,5";
            view.FindControl<TextBox>("ApplicationDateBox")!.Text = "01.03.2026";
            view.FindControl<TextBox>("QuarantineDaysBox")!.Text = "7";
            // Derived as application date plus quarantine days: the 1st of a month with 7 days
            // gives the 8th.
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBox>("SafeHarvestDateBox")!.Text == "08.03.2026"));

            Assert.Equal("Kayıt başarıyla eklendi ve listede gösterildi.", await ClickAsync(view, host, "Kaydet"));

            var row = Assert.Single(Items<PlantHealthApplicationRow>(view.FindControl<ListBox>("ApplicationsListBox")!));
            // PartiEtiketi joins batch number, product and area with " | "; the amount typed as
            // "1,5" is stored as 1.5.
            Assert.Equal(("P-001 | Domates | Sera 1", "01.03.2026", 7, "08.03.2026", 1.5), (row.PartiEtiketi, row.UygulamaTarihi, row.KarantinaSuresiGun, row.GuvenliHasatTarihi, row.KullanilanMiktar));
            Assert.Equal("Ayşe Yılmaz", row.UygulamayiYapanKullaniciAdi);

            using var con = TestSetup.Db();
            // Linked rows are found through KaynakUygulamaId, the application's id; QuerySingle
            // fails if zero or several active rows match, and SQLite integers come back as long.
            var pest = con.QuerySingle<(string KullanilanUrunAdi, string GuvenliHasatTarihi)>("SELECT KullanilanUrunAdi, GuvenliHasatTarihi FROM PestisitKullanimKayitlari WHERE KaynakUygulamaId = @Id AND AktifMi = 1", new { row.Id });
            Assert.Equal(("Abamectin 18 EC", "08.03.2026"), pest);
            var quarantine = con.QuerySingle<(long Days, string Safe, string Status)>("SELECT KarantinaSuresiGun, GuvenliHasatTarihi, KarantinaDurumu FROM KarantinaKayitlari WHERE KaynakUygulamaId = @Id AND AktifMi = 1", new { row.Id });
            Assert.Equal((7L, "08.03.2026", "Aktif"), quarantine);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Plant_health_delete_and_zero_quarantine_retire_the_linked_records()
    {
        var (view, host) = await OpenPlantHealthAsync();
        try
        {
            view.FindControl<TextBox>("UsedProductBox")!.Text = "Kükürt";
            view.FindControl<TextBox>("QuarantineDaysBox")!.Text = "3";
            Assert.Equal("Kayıt başarıyla eklendi ve listede gösterildi.", await ClickAsync(view, host, "Kaydet"));

            // The form stays on the saved record, so this "Kaydet" updates it; zero quarantine
            // days must retire the quarantine record while the pesticide record stays active.
            view.FindControl<TextBox>("QuarantineDaysBox")!.Text = "0";
            Assert.Equal("Kayıt başarıyla güncellendi ve listede gösterildi.", await ClickAsync(view, host, "Kaydet"));
            using var con = TestSetup.Db();
            Assert.Equal(0L, con.ExecuteScalar<long>("SELECT COUNT(*) FROM KarantinaKayitlari WHERE AktifMi = 1"));
            Assert.Equal(1L, con.ExecuteScalar<long>("SELECT COUNT(*) FROM PestisitKullanimKayitlari WHERE AktifMi = 1"));

            // Deleting the application retires it together with its pesticide record.
            TestUi.Click(view, "Sil");
            var list = view.FindControl<ListBox>("ApplicationsListBox")!;
            Assert.True(await TestUi.WaitUntil(() => list.ItemCount == 0));
            Assert.Equal(0L, con.ExecuteScalar<long>("SELECT COUNT(*) FROM BitkiKorumaUygulamalari WHERE AktifMi = 1"));
            Assert.Equal(0L, con.ExecuteScalar<long>("SELECT COUNT(*) FROM PestisitKullanimKayitlari WHERE AktifMi = 1"));
        }
        finally { TestUi.CloseAll(); }
    }
}
