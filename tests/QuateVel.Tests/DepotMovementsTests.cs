/*
 * Headless UI tests of the depot movements screen against a fresh database seeded with one
 * production batch and two depots. SaveAsync fills the form by combo indices and returns the reply
 * message, and Stock turns the stock summary into per-depot totals. Together they check the stock
 * arithmetic for entries, exits and transfers, the refusal of exits larger than the stock, editing
 * and deleting an exit, and the batch status guard.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class DepotMovementsTests
{
    // MovementTypeBox order: 0 DepoyaGiris, 1 DepodanCikis, 2 DepolarArasiTransfer; depots sort by name: A Depo, B Depo.
    private const int In = 0, Out = 1, Transfer = 2;

    /// <summary>
    /// The batch status is a parameter so that one test can seed a destroyed batch. Depot A's id is
    /// returned for the repository stock query.
    /// </summary>
    private static async Task<(DepotMovementsModuleView View, Window Host, long DepotA)> OpenAsync(string batchStatus = "Aktif")
    {
        TestSetup.FreshDataFolder();
        long depotA;
        using (var con = TestSetup.Db())
        {
            var now = DateTime.UtcNow.ToString("O");
            con.Execute("INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, Durum, OlusturmaTarihi) VALUES ('P-001', '2026-01-01', 'Domates', 'Tohum', @batchStatus, @now)", new { now, batchStatus });
            depotA = con.ExecuteScalar<long>("INSERT INTO Depolar (Ad, Tur, OlusturmaTarihi) VALUES ('A Depo', 'Normal', @now); SELECT last_insert_rowid();", new { now });
            con.Execute("INSERT INTO Depolar (Ad, Tur, OlusturmaTarihi) VALUES ('B Depo', 'Normal', @now)", new { now });
        }

        var view = new DepotMovementsModuleView();
        var host = TestUi.Host(view);
        // Waits until both lookups are loaded, with exactly the two seeded depots.
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("BatchBox")!.ItemCount > 0 && view.FindControl<ComboBox>("DepotBox")!.ItemCount == 2));
        return (view, host, depotA);
    }

    /// <summary>
    /// All three depot boxes are set on every save. In the source and target boxes the depots start
    /// at index 1, so source 1 and target 2 mean A Depo to B Depo, as the first test's totals
    /// confirm. The amount uses the invariant culture so that its decimal point does not follow the
    /// machine's culture.
    /// </summary>
    private static async Task<string?> SaveAsync(DepotMovementsModuleView view, Window host, int type, double amount, int depot = 0, int source = 0, int target = 0)
    {
        view.FindControl<ComboBox>("MovementTypeBox")!.SelectedIndex = type;
        view.FindControl<ComboBox>("DepotBox")!.SelectedIndex = depot;
        view.FindControl<ComboBox>("SourceDepotBox")!.SelectedIndex = source;
        view.FindControl<ComboBox>("TargetDepotBox")!.SelectedIndex = target;
        view.FindControl<TextBox>("AmountBox")!.Text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        view.FindControl<TextBox>("UnitBox")!.Text = "adet";
        TestUi.Click(view, "Kaydet");
        return await TestUi.TakeMessageAsync(host);
    }

    /// <summary>
    /// A missing source gives an empty map, and a depot with no stock does not appear, which is why
    /// the edit test can find the summary empty.
    /// </summary>
    private static Dictionary<string, double> Stock(DepotMovementsModuleView view) =>
        (view.FindControl<ListBox>("StockSummaryListBox")!.ItemsSource as IEnumerable<DepotStockSummaryRow> ?? [])
            .ToDictionary(x => x.DepoAd, x => x.StokMiktari);

    [AvaloniaFact]
    public async Task In_out_and_transfer_leave_the_right_stock_per_depot_and_per_batch()
    {
        var (view, host, depotA) = await OpenAsync();
        try
        {
            // Worked numbers: 100 in to A, 30 out of A and 20 moved from A to B leave A at 100 -
            // 30 - 20 = 50 and B at 20. The batch total is 70 because a transfer does not change
            // it.
            Assert.Equal("Kayit basarili.", await SaveAsync(view, host, In, 100));
            Assert.Equal("Kayit basarili.", await SaveAsync(view, host, Out, 30));
            Assert.Equal("Kayit basarili.", await SaveAsync(view, host, Transfer, 20, source: 1, target: 2));

            var stock = Stock(view);
            Assert.Equal(50, stock["A Depo"]);
            Assert.Equal(20, stock["B Depo"]);
            Assert.Equal("P-001: 70 adet", view.FindControl<TextBlock>("BatchTotalStockText")!.Text);
            // The repository agrees with the screen for batch id 1, the only seeded batch, in
            // depot A and unit adet.
            Assert.Equal(50, await new DepotMovementsRepository().GetAvailableStockAsync(1, depotA, "adet"));

            var movements = view.FindControl<ListBox>("MovementsListBox")!;
            Assert.Equal(3, movements.ItemCount);
            var cells = movements.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Depolar Arası Transfer", cells);
            Assert.Contains("B Depo", cells);
            Assert.Contains("P-001", cells);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task An_exit_larger_than_the_stock_is_refused_with_its_message()
    {
        var (view, host, _) = await OpenAsync();
        try
        {
            await SaveAsync(view, host, In, 100);
            await SaveAsync(view, host, Out, 30);

            // After 100 in and 30 out, 70 remain. An exit of 80 and a transfer of 71 both exceed
            // that, and neither adds a row, so only the two saved movements are left.
            Assert.Equal("Depodan cikis/transfer icin yeterli stok yok.", await SaveAsync(view, host, Out, 80));
            Assert.Equal("Depodan cikis/transfer icin yeterli stok yok.", await SaveAsync(view, host, Transfer, 71, source: 1, target: 2));
            using var con = TestSetup.Db();
            Assert.Equal(2, con.ExecuteScalar<long>("SELECT COUNT(*) FROM DepoHareketleri"));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Editing_an_exit_counts_its_own_amount_and_Sil_gives_it_back()
    {
        var (view, host, _) = await OpenAsync();
        try
        {
            await SaveAsync(view, host, In, 100);
            await SaveAsync(view, host, Out, 80);

            var movements = view.FindControl<ListBox>("MovementsListBox")!;
            // Raising the 80 exit to 100 is accepted because its own 80 is counted back: 20 + 80 =
            // 100 are available, leaving A at zero and the summary empty.
            movements.SelectedItem = movements.ItemsSource!.Cast<DepotMovementRow>().Single(x => x.HareketTuru == "DepodanCikis");
            view.FindControl<TextBox>("AmountBox")!.Text = "100";
            TestUi.Click(view, "Kaydet");
            Assert.Equal("Kayit basarili.", await TestUi.TakeMessageAsync(host));
            Assert.Empty(Stock(view));

            movements.SelectedItem = movements.ItemsSource!.Cast<DepotMovementRow>().Single(x => x.HareketTuru == "DepodanCikis");
            TestUi.Click(view, "Sil");
            // Deleting the exit gives its 100 back to A; the wait covers the refresh that follows
            // the click.
            Assert.True(await TestUi.WaitUntil(() => Stock(view).GetValueOrDefault("A Depo") == 100));
            Assert.Equal(1, movements.ItemCount);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task A_destroyed_batch_gets_no_movement()
    {
        var (view, host, _) = await OpenAsync("İmha Edildi");
        try
        {
            // A destroyed batch refuses even an entry, and nothing is listed.
            Assert.Equal("Iptal veya imha edilmis partilere yeni hareket girilemez.", await SaveAsync(view, host, In, 100));
            Assert.Equal(0, view.FindControl<ListBox>("MovementsListBox")!.ItemCount);
        }
        finally { TestUi.CloseAll(); }
    }
}
