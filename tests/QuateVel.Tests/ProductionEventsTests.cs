/*
 * Headless UI tests of the production events screen and the records it writes into other modules.
 * Each test builds a fresh database, adds batches and stock through repositories, and opens the
 * view as a Yonetici named test. The tests drive the view by control names and button captions,
 * using helpers that pick an event type by label, fill text boxes, save and keep the first line of
 * the reply, and select the single listed row. They cover plain saves and edits, filters,
 * duplicate and stock refusals, chemical and biological events with their linked records, batch
 * status guards, favourites and the calendar window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.App.Tools;
using QuateVel.Core.Security;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class ProductionEventsTests
{
    /// <summary>
    /// Every batch gets the same product Domates, source Tohum and quantity of 500 Adet; only the
    /// number and the status vary.
    /// </summary>
    private static Task<long> AddBatchAsync(string partyNo, string status = "Aktif") =>
        new ProductionBatchesRepository().InsertAsync(partyNo, "01.03.2025", "Domates", null, "Tohum", null, status, 500, "Adet", null);

    /// <summary>
    /// Returns an empty list while the list box has no rows source yet.
    /// </summary>
    private static List<ProductionEventRow> Rows(ProductionEventsModuleView view) =>
        (view.FindControl<ListBox>("EventsListBox")!.ItemsSource as IEnumerable<ProductionEventRow>)?.ToList() ?? [];

    private static T C<T>(ProductionEventsModuleView view, string name) where T : Control => view.FindControl<T>(name)!;

    private static async Task<(ProductionEventsModuleView View, Window Host)> OpenAsync()
    {
        // Closes earlier windows first, so that a second open within one test starts with only
        // this host.
        TestUi.CloseAll();
        long? userId;
        using (var con = TestSetup.Db())
            userId = con.ExecuteScalar<long?>("SELECT Id FROM Kullanicilar WHERE KullaniciAdi = 'test'");
        userId ??= await new UsersRepository().InsertAsync("Test Kullanıcı", "test", "-", UserRole.Yonetici, true);
        var view = new ProductionEventsModuleView(new AuthenticatedUser(userId.Value, "Test Kullanıcı", "test", UserRole.Yonetici, null));
        var host = TestUi.Host(view);
        // The view counts as ready once BatchBox has a selected batch.
        Assert.True(await TestUi.WaitUntil(() => C<ComboBox>(view, "BatchBox").SelectedItem != null));
        return (view, host);
    }

    private static void SelectType(ProductionEventsModuleView view, string label)
    {
        var box = C<ComboBox>(view, "EventTypeBox");
        // Favourite types are shown with a leading star, so labels are compared after it is
        // stripped. RunJobs processes pending dispatcher work so that the view reacts to the type
        // change before any field is filled.
        box.SelectedItem = box.Items.Cast<object>().First(x => x.ToString()!.TrimStart('★', ' ') == label);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    private static void Fill(ProductionEventsModuleView view, params (string Name, string Text)[] values)
    {
        foreach (var (name, text) in values) C<TextBox>(view, name).Text = text;
    }

    private static async Task<string?> SaveAsync(ProductionEventsModuleView view, Window host)
    {
        TestUi.Click(view, "Kaydet");
        // Only the first line of the reply is compared, so any lines after it are ignored.
        return (await TestUi.TakeMessageAsync(host))?.Split('\n')[0];
    }

    private static async Task SelectRowAsync(ProductionEventsModuleView view, string expectedDate)
    {
        // Selecting the only row loads it into the form, and the date box text shows that the load
        // has happened. The wait on a condition that never holds then serves as a short pause so
        // that later field updates land before the test edits the form.
        C<ListBox>(view, "EventsListBox").SelectedItem = Rows(view).Single();
        Assert.True(await TestUi.WaitUntil(() => C<TextBox>(view, "DateBox").Text == expectedDate));
        await TestUi.WaitUntil(() => false, 200);
    }

    [AvaloniaFact]
    public async Task PlainEvent_SavedListedEditedDeleted()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-001");
        var (view, host) = await OpenAsync();

        SelectType(view, "Sulama");
        Fill(view, ("DateBox", "10.04.2025"), ("TimeBox", "08:00"), ("AmountBox", "120"), ("UnitBox", "Litre"), ("CostBox", "50"));
        // The saved row has Kesin and Normal, which the form supplies without the test setting
        // them.
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        var row = Assert.Single(Rows(view));
        Assert.Equal(("Sulama", "10.04.2025", 120d, "Litre", 50d, "Kesin", "Normal"), (row.OlayTuru, row.Tarih, row.Miktar!.Value, row.Birim, row.Maliyet!.Value, row.Durum, row.Oncelik));

        await SelectRowAsync(view, "10.04.2025");
        Assert.Equal("Sulama", C<ComboBox>(view, "EventTypeBox").SelectedItem!.ToString());
        // Changing only the amount updates the same row instead of adding a new one.
        Fill(view, ("AmountBox", "150"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        row = Assert.Single(Rows(view));
        Assert.Equal(150d, row.Miktar);

        await SelectRowAsync(view, "10.04.2025");
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Rows(view).Count == 0));
        using var con = TestSetup.Db();
        // The delete is soft: the row leaves the list but stays in UretimOlaylari with AktifMi set
        // to 0.
        Assert.Equal(0L, con.ExecuteScalar<long>("SELECT AktifMi FROM UretimOlaylari WHERE Id = @Id", new { row.Id }));
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task Filters_ByBatchTypePriorityResponsible()
    {
        TestSetup.FreshDataFolder();
        var repo = new ProductionEventsRepository();
        // The two events are on separate batches and differ in type, in priority (Yuksek against
        // Normal) and in responsible person (Ali against Veli), so each filter should keep exactly
        // one of them.
        await repo.InsertAsync(await AddBatchAsync("P-001"), "Sulama", "10.04.2025", "08:00", null, "Ali", null, "Kesin", "Yuksek", null, null, null, "TRY", null);
        await repo.InsertAsync(await AddBatchAsync("P-002"), "Budama", "11.04.2025", "09:00", null, "Veli", null, "Kesin", "Normal", null, null, null, "TRY", null);
        var (view, _) = await OpenAsync();
        Assert.True(await TestUi.WaitUntil(() => Rows(view).Count == 2));

        async Task<string> FilterAsync(string box, string? label = null, string responsible = "")
        {
            // Each run resets every combo filter to index 0 and sets the responsible text, so only
            // the one criterion under test applies.
            foreach (var name in new[] { "BatchFilterBox", "EventTypeFilterBox", "PriorityFilterBox" }) C<ComboBox>(view, name).SelectedIndex = 0;
            if (label != null) C<ComboBox>(view, box).SelectedItem = C<ComboBox>(view, box).Items.Cast<object>().First(x => x.ToString()!.StartsWith(label));
            C<TextBox>(view, "ResponsibleFilterBox").Text = responsible;
            TestUi.Click(view, "Filtrele");
            // The wait's result is ignored; a filter that keeps both rows fails on the joined
            // string instead.
            await TestUi.WaitUntil(() => Rows(view).Count == 1);
            return string.Join(",", Rows(view).Select(x => x.OlayTuru));
        }

        Assert.Equal("Budama", await FilterAsync("BatchFilterBox", "P-002"));
        Assert.Equal("Sulama", await FilterAsync("EventTypeFilterBox", "Sulama"));
        // Priority is stored as Yuksek but listed as Yüksek in the filter box, where it is matched
        // by prefix.
        Assert.Equal("Sulama", await FilterAsync("PriorityFilterBox", "Yüksek"));
        // The responsible filter matches part of the name regardless of case, as vel does in Veli.
        Assert.Equal("Budama", await FilterAsync("", responsible: "vel"));
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task Save_RefusesDuplicateAndShortStock()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-001");
        // Ana Depo holds one 5 Kg lot of Gübre A, and the Gübreleme event below asks for 8 of it.
        var depotId = await new DepotsRepository().InsertAsync("Ana Depo", "Genel", null, null, null, null, null, null, true, null);
        var itemId = await new StockItemsRepository().InsertItemAsync("Gübre A", "Gubre", "Kg", null, null);
        await new StockItemsRepository().InsertLotAsync(itemId, "G-1", depotId, 5, "Kg", null);
        var (view, host) = await OpenAsync();

        SelectType(view, "Sulama");
        Fill(view, ("DateBox", "10.04.2025"), ("TimeBox", "08:00"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        // The same batch, type, date and time as the saved event is refused as a duplicate.
        SelectType(view, "Sulama");
        Fill(view, ("DateBox", "10.04.2025"), ("TimeBox", "08:00"));
        Assert.Equal("Aynı parti, olay türü, tarih ve saat kombinasyonu zaten mevcut.", await SaveAsync(view, host));

        SelectType(view, "Gübreleme");
        // The lot box fills after the type change, so the test waits for a selection before it
        // fills the amount.
        Assert.True(await TestUi.WaitUntil(() => C<ComboBox>(view, "ConsumableStockLotBox").SelectedItem != null));
        Fill(view, ("DateBox", "11.04.2025"), ("ConsumableAmountBox", "8"));
        Assert.Equal("Hata: Seçilen stok lotunda yeterli miktar bulunmuyor.", await SaveAsync(view, host));
        // Neither refusal added a row.
        Assert.Single(Rows(view));
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task ChemicalEvent_WritesDepotExitAndPlantHealth_DeleteCancelsBoth()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-001");
        var depotId = await new DepotsRepository().InsertAsync("Ana Depo", "Genel", null, null, null, null, null, null, true, null);
        var stock = new StockItemsRepository();
        var itemId = await stock.InsertItemAsync("Deltamethrin", "Ilac", "Litre", null, null);
        // A 10 Litre lot of Deltamethrin is the only chemical stock, so the view selects it and
        // fills the product name from it.
        var lotId = await stock.InsertLotAsync(itemId, "L-1", depotId, 10, "Litre", null);
        var (view, host) = await OpenAsync();

        SelectType(view, "İlaçlama");
        Assert.True(await TestUi.WaitUntil(() => C<ComboBox>(view, "ConsumableStockLotBox").SelectedItem != null));
        Assert.True(C<Control>(view, "ChemicalFieldsPanel").IsVisible && C<Control>(view, "ConsumableStockFieldsPanel").IsVisible);
        Assert.Equal("Deltamethrin", C<TextBox>(view, "ChemicalProductBox").Text);
        Fill(view, ("DateBox", "10.04.2025"), ("ChemicalTargetBox", "Yaprak biti"), ("ChemicalQuarantineDaysBox", "7"), ("ConsumableAmountBox", "2"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        var row = Assert.Single(Rows(view));

        var depots = new DepotMovementsRepository();
        // Saving writes a depot exit tied to this event by source name and id, and 10 - 2 leaves 8
        // Litre in the lot.
        var movement = await depots.GetMovementBySourceAsync("ProductionEvents", row.Id);
        Assert.NotNull(movement);
        Assert.Equal(8d, await depots.GetAvailableStockLotQuantityAsync(lotId));
        using (var con = TestSetup.Db())
        {
            var health = con.QuerySingle<(string Product, string? Target, string? Safe, long Active)>(
                "SELECT KullanilanUrunAdi, ZararliVeyaHastalikAdi, GuvenliHasatTarihi, AktifMi FROM BitkiKorumaUygulamalari WHERE KaynakUretimOlayiId = @Id", new { row.Id });
            // The linked plant-health record takes the product and the target, and its
            // safe-harvest date is the event date plus the 7 quarantine days.
            Assert.Equal(("Deltamethrin", "Yaprak biti", "17.04.2025", 1L), health);
            var applicationId = con.ExecuteScalar<long>("SELECT Id FROM BitkiKorumaUygulamalari WHERE KaynakUretimOlayiId = @Id", new { row.Id });
            var userId = con.ExecuteScalar<long>("SELECT Id FROM Kullanicilar WHERE KullaniciAdi = 'test'");
            // The plant-health record is changed outside the event; saving the event again must
            // not leave a second active record.
            await new PlantHealthComplianceRepository().UpdateApplicationAsync(applicationId, row.PartiId, null, "Domates", "Yaprak biti", "Deltamethrin", null, "10.04.2025", null, 2, "Litre", userId, null, 7, "17.04.2025", "Elle düzeltildi");
        }

        await SelectRowAsync(view, "10.04.2025");
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        using (var con = TestSetup.Db())
            Assert.Equal(1L, con.ExecuteScalar<long>("SELECT COUNT(*) FROM BitkiKorumaUygulamalari WHERE AktifMi = 1"));

        await SelectRowAsync(view, "10.04.2025");
        // The reloaded form shows the consumed amount of 2.
        Assert.Equal("2", C<TextBox>(view, "ConsumableAmountBox").Text);
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Rows(view).Count == 0));
        // Deleting the event cancels its depot exit, which returns the lot to 10, and deactivates
        // the plant-health record.
        Assert.Equal(10d, await depots.GetAvailableStockLotQuantityAsync(lotId));
        using (var con = TestSetup.Db())
        {
            Assert.Equal(1L, con.ExecuteScalar<long>("SELECT IptalEdildi FROM DepoHareketleri WHERE Id = @Id", new { movement!.Id }));
            Assert.Equal(0L, con.ExecuteScalar<long>("SELECT AktifMi FROM BitkiKorumaUygulamalari WHERE KaynakUretimOlayiId = @Id", new { row.Id }));
        }
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task BiologicalEvent_LowersLotAndWarns_DeleteGivesBack()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-001");
        var bio = new BiologicalAgentsRepository();
        var productId = await bio.InsertProductAsync("Phytoseiulus", "P. persimilis", "Avcı Akar", "Kırmızı örümcek", "Şişe", null, null, null, null, null, true);
        // Lot B-1 of 100 adet expires 200 days from today, so it stays selectable on whatever day
        // the test runs.
        var lotId = await bio.InsertLotAsync(productId, "B-1", "01.04.2025", DateTime.Today.AddDays(200).ToString("dd.MM.yyyy"), 100, "adet", null, null);
        var (view, host) = await OpenAsync();

        SelectType(view, "Biyolojik Mücadele");
        var lotBox = C<ComboBox>(view, "BiologicalLotBox");
        Assert.True(await TestUi.WaitUntil(() => lotBox.SelectedItem is BiologicalAgentLotLookupRow));
        var lotName = ((BiologicalAgentLotLookupRow)lotBox.SelectedItem!).DisplayName;
        Assert.StartsWith("B-1 | Phytoseiulus", lotName);
        // Also waits until the lot's display name is actually rendered in the combo, not just
        // selected.
        Assert.True(await TestUi.WaitUntil(() => lotBox.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == lotName)));
        Fill(view, ("DateBox", "10.04.2025"), ("AmountBox", "100"), ("UnitBox", "adet"), ("BiologicalTargetBox", "Kırmızı örümcek"));
        // Using all 100 adet drops the lot to 0, and the reply adds a depleted-lot warning after
        // the success sentence.
        Assert.Equal("Kayıt başarılı. Seçilen biyolojik ajan lotu stokta tükendi.", await SaveAsync(view, host));
        var row = Assert.Single(Rows(view));
        using (var con = TestSetup.Db())
            Assert.Equal(0d, con.ExecuteScalar<double>("SELECT Miktar FROM BiyolojikAjanPartileri WHERE Id = @lotId", new { lotId }));

        await SelectRowAsync(view, "10.04.2025");
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Rows(view).Count == 0));
        using (var con = TestSetup.Db())
        {
            // The delete gives the 100 back to the lot and deactivates the usage row.
            Assert.Equal(100d, con.ExecuteScalar<double>("SELECT Miktar FROM BiyolojikAjanPartileri WHERE Id = @lotId", new { lotId }));
            Assert.Equal(0L, con.ExecuteScalar<long>("SELECT AktifMi FROM BiyolojikAjanKullanimlari WHERE UretimOlayiId = @Id", new { row.Id }));
        }
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task BatchStatusGuards_RefuseDestroyedAndCompleted()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-IMHA", "İmha Edildi");
        var (view, host) = await OpenAsync();

        SelectType(view, "Sulama");
        Fill(view, ("DateBox", "10.04.2025"));
        // With only the destroyed batch present, that batch is the selected one, and any new event
        // on it is refused.
        Assert.Equal("İptal veya imha edilmis partilere yeni olay girilemez.", await SaveAsync(view, host));
        TestUi.CloseAll();

        await AddBatchAsync("P-TAMAM", "Tamamlandı");
        (view, host) = await OpenAsync();
        // The completed batch is picked by its number prefix. On it Sulama is refused, while
        // Gözlem is accepted and stored as Gozlem.
        C<ComboBox>(view, "BatchBox").SelectedItem = C<ComboBox>(view, "BatchBox").Items.Cast<object>().First(x => x.ToString()!.StartsWith("P-TAMAM"));
        SelectType(view, "Sulama");
        Fill(view, ("DateBox", "10.04.2025"));
        Assert.Equal("Tamamlanmış partide yalnızca Gözlem ve Kalite Kontrol olayları girilebilir.", await SaveAsync(view, host));
        SelectType(view, "Gözlem");
        Fill(view, ("DateBox", "10.04.2025"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        Assert.Equal("Gozlem", Assert.Single(Rows(view)).OlayTuru);
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task FavouriteType_SurvivesEditing()
    {
        TestSetup.FreshDataFolder();
        await AddBatchAsync("P-001");
        var (view, host) = await OpenAsync();

        SelectType(view, "Sulama");
        var star = C<MenuItem>(view, "EventTypeFavoriteMenuItem");
        // Clicking the star menu item makes Sulama a favourite listed first with a star, and the
        // header switches to the remove caption.
        star.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(await TestUi.WaitUntil(() => Equals(star.Header, "Favorilerden Kaldır")));
        var typeBox = C<ComboBox>(view, "EventTypeBox");
        Assert.Equal("★ Sulama", typeBox.Items.Cast<object>().First().ToString());
        // The type box must settle at a width of 220 after its list changes.
        Assert.True(await TestUi.WaitUntil(() => typeBox.Bounds.Width == 220));

        Fill(view, ("DateBox", "10.04.2025"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        await SelectRowAsync(view, "10.04.2025");
        // Editing a starred type keeps the star in the box, but the stored type stays plain
        // Sulama.
        Assert.Equal("★ Sulama", typeBox.SelectedItem?.ToString());
        Fill(view, ("DescriptionBox", "Damla sulama"));
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        Assert.Equal(("Sulama", "Damla sulama"), (Rows(view).Single().OlayTuru, Rows(view).Single().Aciklama));
        TestUi.CloseAll();
    }

    [AvaloniaFact]
    public async Task Calendar_ShowsEventAndPlanTaskOnTheirDay()
    {
        TestSetup.FreshDataFolder();
        var batchId = await AddBatchAsync("P-001");
        // Day 15 of the current month, so the day lies in the month the window opens on.
        var day = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
        await new ProductionEventsRepository().InsertAsync(batchId, "Sulama", day.ToString("dd.MM.yyyy"), "09:00", null, "Ayşe", null, "Kesin", "Normal", 10, "Litre", null, "TRY", null);
        var planning = new ProductionPlanningRepository();
        // The plan starts 10 days earlier, and its item carries the chosen day in a date field
        // that the calendar lists as a Hasat task.
        var planId = await planning.InsertPlanAsync("Bahar", null, null, day.AddDays(-10).ToString("yyyy-MM-dd"), null, "Planned", null);
        await planning.InsertPlanItemAsync(planId, "Biber", null, "Tohum", null, 1000, "Adet", null, null, null, day.ToString("yyyy-MM-dd"), null, null, null, "Planned", "Normal", null);

        TestUi.CloseAll();
        var window = new QuateVelCalendarWindow();
        window.Show();
        var dayGrid = window.FindControl<Grid>("DayGrid")!;
        // A full month grid has 42 cells, six rows of seven days.
        Assert.True(await TestUi.WaitUntil(() => dayGrid.Children.Count == 42));
        // Each day button carries its DateTime in Tag, which is how the test finds day 15.
        var dayButton = dayGrid.Children.OfType<Button>().First(b => Equals(b.Tag, day));
        TestUi.Click(dayButton);

        var events = window.FindControl<ItemsControl>("EventsItemsControl")!;
        var plans = window.FindControl<ItemsControl>("PlanningItemsControl")!;
        Assert.True(await TestUi.WaitUntil(() => events.ItemCount == 1 && plans.ItemCount == 1));
        Assert.Equal("Sulama | P-001", ((CalendarAgendaItem)events.Items[0]!).Title);
        Assert.StartsWith("Hasat | ", ((CalendarAgendaItem)plans.Items[0]!).Title);
        // The summary counts one plan task, one production event and no plant-health records.
        Assert.Equal("1 plan görevi, 1 üretim olayı ve 0 bitki sağlığı kaydı listeleniyor.", window.FindControl<TextBlock>("SelectedDateSummaryText")!.Text);
        window.Close();
        TestUi.CloseAll();
    }
}
