/*
 * Headless Avalonia tests that drive the production module views (batches, seed purchases,
 * ready-seedling purchases and planning) through their named controls and button captions, then
 * check both the bound lists and the SQLite tables. Every test first calls TestUi.CloseAll and
 * TestSetup.FreshDataFolder, so it starts with no open windows and an empty data folder. It then
 * inserts any prerequisite rows through the repositories, opens a view in a host window, and polls
 * with TestUi.WaitUntil, because the views load and save asynchronously. Buttons are pressed
 * through ClickAsync, so assertions compare the message each click produces, and results are
 * confirmed with direct Dapper queries on TestSetup.Db.
 */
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

public class ProductionTests
{
    /// <summary>
    /// Snapshots the list's ItemsSource as a List&lt;T&gt;. When the source is null or is not an
    /// IEnumerable&lt;T&gt;, it returns an empty list instead of throwing, so count checks can poll
    /// a list that has not loaded yet.
    /// </summary>
    private static List<T> Items<T>(ListBox list) => (list.ItemsSource as IEnumerable<T>)?.ToList() ?? [];

    /// <summary>
    /// The click comes first and the message is awaited after it, so the string returned is the one
    /// produced by this click. Callers compare it with the view's success or error text.
    /// </summary>
    private static async Task<string?> ClickAsync(Control view, Window host, string button)
    {
        TestUi.Click(view, button);
        return await TestUi.TakeMessageAsync(host);
    }

    /// <summary>
    /// Inserts a batch straight through the repository with a fixed date, source "Tohum", status
    /// "Aktif" and 500 "Adet", bypassing the view. The returned row id is used as a foreign-key
    /// target by purchases, or is compared with the PartiId the view stores.
    /// </summary>
    private static Task<long> AddBatchAsync(string partyNo, string product, string? variety = null) =>
        new ProductionBatchesRepository().InsertAsync(partyNo, "01.03.2025", product, variety, "Tohum", null, "Aktif", 500, "Adet", null);

    [AvaloniaFact]
    public async Task Batches_GenerateNo_SaveUpdate_Filter_Delete()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        var year = DateTime.Today.Year;
        var view = new ProductionBatchesModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("ProductionBatchesListBox")!;
        var partyNo = view.FindControl<TextBox>("PartyNoBox")!;
        var product = view.FindControl<TextBox>("ProductNameBox")!;
        // Before any product is typed, the view proposes "{year}-GEN-001" on load. For example, in
        // 2025 it proposes "2025-GEN-001". The wait is needed because the proposal arrives
        // asynchronously.
        Assert.True(await TestUi.WaitUntil(() => partyNo.Text == $"{year}-GEN-001"));

        product.Text = "Domates";
        TestUi.Click(view, "Parti No Üret");
        // The generated number is expected to use the product's first four letters in upper case,
        // so "Domates" gives "DOMA" and the counter starts at 001.
        Assert.True(await TestUi.WaitUntil(() => partyNo.Text == $"{year}-DOMA-001"));
        // The comma is the decimal separator here: "1200,5" must reach the row as 1200.5.
        view.FindControl<TextBox>("InitialQuantityBox")!.Text = "1200,5";
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        var row = Assert.Single(Items<ProductionBatchRow>(list));
        Assert.Equal(($"{year}-DOMA-001", "Domates", "Tohum", "Aktif", 1200.5), (row.PartiNo, row.UrunAdi, row.KaynakTuru, row.Durum, row.BaslangicMiktari));

        // Generating again for the same product gives 002, because 001 now exists. The product is
        // then changed to "Biber" without regenerating, so the number stays as generated. Biber is
        // saved with SourceTypeBox index 1, unlike Domates.
        product.Text = "Domates";
        TestUi.Click(view, "Parti No Üret");
        Assert.True(await TestUi.WaitUntil(() => partyNo.Text == $"{year}-DOMA-002"));
        product.Text = "Biber";
        view.FindControl<ComboBox>("SourceTypeBox")!.SelectedIndex = 1;
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        Assert.Equal(2, Items<ProductionBatchRow>(list).Count);

        // Selecting a row loads it back into the form, as the party-number check shows. Saving
        // then updates that row: Single would fail if a second Domates row had been inserted.
        list.SelectedItem = Items<ProductionBatchRow>(list).Single(x => x.UrunAdi == "Domates");
        Assert.Equal($"{year}-DOMA-001", partyNo.Text);
        view.FindControl<ComboBox>("StatusBox")!.SelectedIndex = 2;
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        Assert.Equal("Karantina", Items<ProductionBatchRow>(list).Single(x => x.UrunAdi == "Domates").Durum);

        // The lower-case query "bib" must match "Biber", so the search ignores case.
        view.FindControl<TextBox>("SearchBox")!.Text = "bib";
        TestUi.Click(view, "Filtrele");
        Assert.True(await TestUi.WaitUntil(() => Items<ProductionBatchRow>(list).Count == 1));
        Assert.Equal("Biber", Items<ProductionBatchRow>(list)[0].UrunAdi);
        view.FindControl<TextBox>("SearchBox")!.Text = "";
        // The expected result is Domates, with source "Tohum" and status "Karantina". So these
        // filter indexes must select that pair and exclude Biber, which was saved with source
        // index 1.
        view.FindControl<ComboBox>("SourceTypeFilterBox")!.SelectedIndex = 1;
        view.FindControl<ComboBox>("StatusFilterBox")!.SelectedIndex = 3;
        TestUi.Click(view, "Filtrele");
        Assert.True(await TestUi.WaitUntil(() => Items<ProductionBatchRow>(list).Count == 1 && Items<ProductionBatchRow>(list)[0].UrunAdi == "Domates"));

        list.SelectedItem = Items<ProductionBatchRow>(list)[0];
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Items<ProductionBatchRow>(list).Count == 0));
        using var con = TestSetup.Db();
        // Deletion is checked in the table, not only in the list: only the Biber row may remain.
        Assert.Equal(new[] { "Biber" }, con.Query<string>("SELECT UrunAdi FROM UretimPartileri").ToArray());
        host.Close();
    }

    [AvaloniaFact]
    public async Task Batches_DeleteInUse_ShowsMessageAndKeepsBatch()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        // The seed purchase references the batch, so deleting the batch must fail on the
        // database's foreign-key constraint.
        var batchId = await AddBatchAsync("2025-DOMA-001", "Domates");
        var supplierId = await new SuppliersRepository().InsertAsync("Tohumcu", "Tohum", false, null, null, null, null);
        await new SeedPurchasesRepository().InsertAsync(supplierId, batchId, 100, "Adet", null, null, "01.03.2025", null);

        var view = new ProductionBatchesModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("ProductionBatchesListBox")!;
        Assert.True(await TestUi.WaitUntil(() => Items<ProductionBatchRow>(list).Count == 1));

        list.SelectedItem = Items<ProductionBatchRow>(list)[0];
        var message = await ClickAsync(view, host, "Sil");
        // The failure is reported as a message starting with "Hata:" that carries the database's
        // FOREIGN KEY text. The host window stays open and the batch row stays in the table.
        Assert.StartsWith("Hata:", message);
        Assert.Contains("FOREIGN KEY", message);
        Assert.True(host.IsVisible);
        using var con = TestSetup.Db();
        Assert.Equal(1, con.ExecuteScalar<long>("SELECT COUNT(*) FROM UretimPartileri"));
        host.Close();
    }

    [AvaloniaFact]
    public async Task SeedPurchases_SaveAgainstBatch_EditAndList()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        var batchId = await AddBatchAsync("2025-DOMA-001", "Domates");
        await new SuppliersRepository().InsertAsync("Anadolu Tohum", "Tohum", true, null, null, null, null);

        var view = new SeedPurchasesModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("PurchasesListBox")!;
        // With exactly one batch and one supplier, both combos are expected to select an entry on
        // their own. The test waits for both instead of choosing items.
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("BatchBox")!.SelectedItem != null
                                                && view.FindControl<ComboBox>("SupplierBox")!.SelectedItem != null));

        view.FindControl<TextBox>("QuantityBox")!.Text = "2500";
        // "1250,75" must be stored as 1250.75, again with the comma as the decimal separator.
        view.FindControl<TextBox>("AmountBox")!.Text = "1250,75";
        view.FindControl<TextBox>("InvoiceBox")!.Text = "F-1";
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        var row = Assert.Single(Items<SeedPurchaseRow>(list));
        Assert.Equal(("Anadolu Tohum", batchId, "2025-DOMA-001", 2500d, 1250.75), (row.TedarikciAd, row.PartiId, row.PartiNo, row.Miktar, row.OdenenTutar));

        list.SelectedItem = row;
        // A whole quantity is shown back as "2500", without decimals. After editing it to 3000 and
        // saving, the list still has a single row, so the edit updated that row rather than adding
        // one.
        Assert.Equal("2500", view.FindControl<TextBox>("QuantityBox")!.Text);
        view.FindControl<TextBox>("QuantityBox")!.Text = "3000";
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        Assert.Equal(3000d, Assert.Single(Items<SeedPurchaseRow>(list)).Miktar);
        host.Close();
    }

    [AvaloniaFact]
    public async Task ReadySeedlingPurchases_SaveListed_AndBatchMustExist()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        var batchId = await AddBatchAsync("2025-BIBE-001", "Biber");
        var goneId = await AddBatchAsync("2025-PATL-001", "Patlıcan");
        await new SuppliersRepository().InsertAsync("Fide A.Ş.", "Fide", false, null, null, null, null);

        var view = new ReadySeedlingPurchasesModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("PurchasesListBox")!;
        var batchBox = view.FindControl<ComboBox>("BatchBox")!;
        // Both batches must be loaded into the combo before one of them is removed behind the
        // view's back.
        Assert.True(await TestUi.WaitUntil(() => batchBox.ItemCount == 2 && view.FindControl<ComboBox>("SupplierBox")!.SelectedItem != null));

        // Deleting the row directly in the database leaves a stale entry in the already-filled
        // combo. The test relies on index 0 being that deleted batch.
        using (var con = TestSetup.Db()) con.Execute("DELETE FROM UretimPartileri WHERE Id = @goneId", new { goneId });
        batchBox.SelectedIndex = 0;
        view.FindControl<TextBox>("QuantityBox")!.Text = "800";
        // Saving against the stale batch is refused with a validation message, and no purchase
        // appears in the list.
        Assert.Equal("Hata: Geçerli bir üretim partisi seçin.", await ClickAsync(view, host, "Kaydet"));
        Assert.Empty(Items<ReadySeedlingPurchaseRow>(list));

        batchBox.SelectedIndex = 1;
        Assert.Equal("Kayıt başarılı.", await ClickAsync(view, host, "Kaydet"));
        var row = Assert.Single(Items<ReadySeedlingPurchaseRow>(list));
        // The label is expected to join the party number, the product name and a third part with "
        // | ". The row must point at the Biber batch id.
        Assert.Equal(("Fide A.Ş.", batchId, "2025-BIBE-001 | Biber | Alan yok", 800d), (row.TedarikciAd, row.PartiId, row.PartiEtiketi, row.Miktar));
        using var check = TestSetup.Db();
        Assert.Equal(1, check.ExecuteScalar<long>("SELECT COUNT(*) FROM HazirFideAlimlari"));
        host.Close();
    }

    private static (ProductionPlanningModuleView View, Window Host) OpenPlanning()
    {
        // The view is given a fixed manager-role user. That user's full name is later expected as
        // the responsible person on created production events.
        var view = new ProductionPlanningModuleView(new AuthenticatedUser(1, "Ayşe Kaya", "ayse", UserRole.Yonetici, null));
        var host = TestUi.Host(view);
        // The window is made tall, so the long planning view gets room to lay out in the headless
        // host.
        host.Height = 2400;
        return (view, host);
    }

    /// <summary>
    /// Fills the plan-item form. The unit is always "adet", and areaIndex picks an entry of
    /// PlanAreaBox by position.
    /// </summary>
    private static void FillItem(Control view, string crop, string quantity, string sowing, string harvest, int areaIndex)
    {
        view.FindControl<TextBox>("CropNameBox")!.Text = crop;
        view.FindControl<TextBox>("PlannedQuantityBox")!.Text = quantity;
        view.FindControl<TextBox>("UnitBox")!.Text = "adet";
        view.FindControl<TextBox>("PlannedSowingDateBox")!.Text = sowing;
        view.FindControl<TextBox>("PlannedHarvestDateBox")!.Text = harvest;
        view.FindControl<ComboBox>("PlanAreaBox")!.SelectedIndex = areaIndex;
    }

    /// <summary>
    /// Gives a date relative to today in the dd.MM.yyyy form the view expects. For example, Day(30)
    /// is today plus 30 days, written like "15.04.2026".
    /// </summary>
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("dd.MM.yyyy");

    [AvaloniaFact]
    public async Task Planning_PlanAndItems_StatusOverlapWarning_Delete()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        await new AreasRepository().InsertAsync("Sera 1", "Sera", null, 500, null);
        var (view, host) = OpenPlanning();
        var year = DateTime.Today.Year;
        var plans = view.FindControl<ListBox>("PlansListBox")!;
        var items = view.FindControl<ListBox>("PlanItemsListBox")!;
        // A new plan number "PLAN-{year}-0001" is proposed once the view has loaded.
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBox>("PlanNoBox")!.Text == $"PLAN-{year}-0001"));

        // Adding an item before any plan exists is refused with a prompt, not an error.
        Assert.Equal("Önce bir plan seçin veya yeni plan kaydedin.", await ClickAsync(view, host, "Plan Kalemi Ekle"));
        view.FindControl<TextBox>("PlanNameBox")!.Text = "İlkbahar";
        var startDate = view.FindControl<TextBox>("PlanStartDateBox")!;
        var validStart = startDate.Text;
        // "31.02.2026" has the right format but is not a real date, so saving is rejected. The
        // valid prefilled start date is then restored.
        startDate.Text = "31.02.2026";
        Assert.Equal("Plan kaydedilemedi: Başlangıç tarihi geçerli değil.", await ClickAsync(view, host, "Planı Kaydet"));
        startDate.Text = validStart;
        Assert.Equal("Plan kaydedildi.", await ClickAsync(view, host, "Planı Kaydet"));
        var plan = Assert.Single(Items<ProductionPlanRow>(plans));
        // A newly saved plan is expected to have the status "Draft".
        Assert.Equal(($"PLAN-{year}-0001", "Draft"), (plan.PlanNo, plan.Status));

        FillItem(view, "Domates", "0", Day(0), Day(30), 1);
        // A quantity of 0 is rejected because it must be greater than zero. 1000 is then accepted.
        Assert.Equal("Planlanan miktar sıfırdan büyük olmalıdır.", await ClickAsync(view, host, "Plan Kalemi Ekle"));
        view.FindControl<TextBox>("PlannedQuantityBox")!.Text = "1000";
        Assert.Equal("Plan kalemi kaydedildi.", await ClickAsync(view, host, "Plan Kalemi Ekle"));
        // After an item is saved, it stays selected: the save button switches to its update
        // caption and the detail title becomes "plan number • crop".
        Assert.Equal("Plan Kalemi Güncelle", view.FindControl<Button>("SavePlanItemButton")!.Content);
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBlock>("DetailTitleText")!.Text == $"PLAN-{year}-0001 • Domates"));
        // The sowing date is Day(0), which is today, so a "Domates • Ekim" entry is expected among
        // today's tasks.
        Assert.Contains(Items<string>(view.FindControl<ListBox>("TodayTasksListBox")!), x => x.Contains("Domates • Ekim"));

        // Several buttons read "Temizle", and the last one in logical order clears the item form.
        // Without this, the next save would update Domates instead of adding Biber.
        TestUi.Click(view.GetLogicalDescendants().OfType<Button>().Last(b => Equals(b.Content, "Temizle")));
        // Biber runs from day 10 to 40 on the same area as Domates (day 0 to 30). The ranges
        // overlap, so the save succeeds but adds a warning.
        FillItem(view, "Biber", "400", Day(10), Day(40), 1);
        Assert.Equal("Plan kalemi kaydedildi. Uyarı: Bu alanda aynı tarih aralığında başka aktif planlar bulunuyor.",
            await ClickAsync(view, host, "Plan Kalemi Ekle"));
        Assert.Equal(2, Items<ProductionPlanItemRow>(items).Count);
        // Both items must render the "Planlandı" status text in the list's visual tree.
        Assert.True(await TestUi.WaitUntil(() => items.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text == "Planlandı") == 2));

        plans.SelectedItem = Items<ProductionPlanRow>(plans)[0];
        var biber = Items<ProductionPlanItemRow>(items).Single(x => x.CropName == "Biber");
        items.SelectedItem = biber;
        // Activating the selected plan raises the active-plan count to "1".
        Assert.Equal("Plan aktifleştirildi.", await ClickAsync(view, host, "Planı Aktifleştir"));
        Assert.Equal("1", view.FindControl<TextBlock>("ActivePlansSummaryText")!.Text);
        view.FindControl<TextBox>("PlanItemNotesBox")!.Text = "Gölgeleme";
        // StartsWith is used because an overlap warning may follow the success text. The item
        // count stays at 2, and the notes are confirmed in ProductionPlanItems.
        Assert.StartsWith("Plan kalemi kaydedildi.", await ClickAsync(view, host, "Plan Kalemi Güncelle"));
        Assert.Equal(2, Items<ProductionPlanItemRow>(items).Count);
        using (var con = TestSetup.Db())
            Assert.Equal("Gölgeleme", con.ExecuteScalar<string>("SELECT Notes FROM ProductionPlanItems WHERE Id = @Id", new { biber.Id }));
        Assert.Equal("Plan tamamlandı olarak işaretlendi.", await ClickAsync(view, host, "Tamamlandı İşaretle"));
        using (var con = TestSetup.Db())
            Assert.Equal("Completed", con.ExecuteScalar<string>("SELECT Status FROM ProductionPlans"));

        TestUi.Click(view, "Planı Sil");
        // Deleting asks for confirmation. The prompt must name the plan number, and it is answered
        // with "Devam Et".
        Assert.Contains($"PLAN-{year}-0001", await TestUi.AnswerAsync(host, "Devam Et"));
        Assert.Equal("Plan silindi.", await TestUi.TakeMessageAsync(host));
        using var check = TestSetup.Db();
        // Both counts are summed, so 0 proves the plan's items were removed together with the
        // plan.
        Assert.Equal(0, check.ExecuteScalar<long>("SELECT (SELECT COUNT(*) FROM ProductionPlans) + (SELECT COUNT(*) FROM ProductionPlanItems)"));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Planning_CreateProductionEvent_LinksEventToItem()
    {
        TestUi.CloseAll();
        TestSetup.FreshDataFolder();
        var (view, host) = OpenPlanning();
        Assert.True(await TestUi.WaitUntil(() => !string.IsNullOrEmpty(view.FindControl<TextBox>("PlanNoBox")!.Text)));
        view.FindControl<TextBox>("PlanNameBox")!.Text = "Yaz";
        Assert.Equal("Plan kaydedildi.", await ClickAsync(view, host, "Planı Kaydet"));
        FillItem(view, "Domates", "1000", Day(2), Day(40), 0);
        view.FindControl<TextBox>("VarietyNameBox")!.Text = "Pembe";
        Assert.Equal("Plan kalemi kaydedildi.", await ClickAsync(view, host, "Plan Kalemi Ekle"));

        // No batch exists yet, so creating an event for the Domates/Pembe item fails with this
        // message.
        Assert.StartsWith("Bu plan kalemi için eşleşen üretim partisi bulunamadı.", await ClickAsync(view, host, "Üretim Olayı Oluştur"));

        // Two Domates batches are added that differ only in variety. The event must attach to the
        // Pembe one, whose id is kept.
        var pembe = await AddBatchAsync("2025-DOMA-001", "Domates", "Pembe");
        await AddBatchAsync("2025-DOMA-002", "Domates", "Kırmızı");
        Assert.Equal("Üretim olayı oluşturuldu ve plan kalemine bağlandı.", await ClickAsync(view, host, "Üretim Olayı Oluştur"));

        using var con = TestSetup.Db();
        var ev = con.QuerySingle<(long Id, long PartiId, string OlayTuru, string Tarih, string SorumluKisi)>(
            "SELECT Id, PartiId, OlayTuru, Tarih, SorumluKisi FROM UretimOlaylari");
        Assert.Equal(pembe, ev.PartiId);
        // The first event is expected to be "Ekim", dated on the item's sowing date Day(2) and
        // signed with the planning user's full name.
        Assert.Equal(("Ekim", Day(2), "Ayşe Kaya"), (ev.OlayTuru, ev.Tarih, ev.SorumluKisi));
        // The plan-event row links to the created production event through RelatedOperationId.
        Assert.Equal(ev.Id, con.ExecuteScalar<long>("SELECT RelatedOperationId FROM ProductionPlanEvents"));
        var linked = Assert.Single(Items<ProductionPlanEventRow>(view.FindControl<ListBox>("PlanEventsListBox")!));
        Assert.Equal("Ekim", linked.EventTypeLabel);

        // The sowing date is moved three days into the past and the item is saved. The next event
        // is then expected to be "Hasat", dated on the harvest date Day(40). Filtering with Id >
        // the first event's id picks out the new row.
        view.FindControl<TextBox>("PlannedSowingDateBox")!.Text = Day(-3);
        Assert.StartsWith("Plan kalemi kaydedildi.", await ClickAsync(view, host, "Plan Kalemi Güncelle"));
        Assert.Equal("Üretim olayı oluşturuldu ve plan kalemine bağlandı.", await ClickAsync(view, host, "Üretim Olayı Oluştur"));
        Assert.Equal(("Hasat", Day(40)), con.QuerySingle<(string, string)>("SELECT OlayTuru, Tarih FROM UretimOlaylari WHERE Id > @Id", new { ev.Id }));
        host.Close();
    }
}
