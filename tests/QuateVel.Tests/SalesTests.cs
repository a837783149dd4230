/*
 * UI tests for the sales module's stock rules, run on a fresh database. `OpenAsync` seeds one
 * batch, one depot, one customer and an entry of 100 "adet" into that depot, then opens the view.
 * It waits until customers are loaded and a sale number has been suggested. `SaveAsync` fills the
 * form and clicks save, returning the status message. `StockAsync` reads what is left in the
 * depot, so each test checks stock after saving, updating and deleting a sale.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class SalesTests
{
    // SaleStatusBox order: Taslak, Onaylandı, Sevk Edildi, Tamamlandı, İptal, İade.
    private const int Approved = 1, Shipped = 2;

    /// <summary>
    /// The batch status can be changed, so the same setup also serves the test for a sale blocked
    /// by batch status.
    /// </summary>
    private static async Task<(SalesModuleView View, Window Host, long Batch, long Depot)> OpenAsync(string batchStatus = "Aktif")
    {
        TestSetup.FreshDataFolder();
        long batch, depot;
        using (var con = TestSetup.Db())
        {
            var now = DateTime.UtcNow.ToString("O");
            batch = con.ExecuteScalar<long>("INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, Durum, OlusturmaTarihi) VALUES ('P-001', '2026-01-01', 'Domates', 'Tohum', @batchStatus, @now); SELECT last_insert_rowid();", new { now, batchStatus });
            depot = con.ExecuteScalar<long>("INSERT INTO Depolar (Ad, Tur, OlusturmaTarihi) VALUES ('A Depo', 'Normal', @now); SELECT last_insert_rowid();", new { now });
            con.Execute("INSERT INTO Musteriler (FirmaAdi, OlusturmaTarihi) VALUES ('Yeşil Bahçe', @now)", new { now });
        }
        // The stock entry goes through the repository rather than raw SQL, so
        // `GetAvailableStockAsync` sees it the way real movements are recorded.
        await new DepotMovementsRepository().InsertAsync(batch, depot, "DepoyaGiris", "01.01.2026", null, 100, "adet", null, null, null, null, null, "Kesin");

        var view = new SalesModuleView();
        var host = TestUi.Host(view);
        // Saving before customers load or a number is generated would test an incomplete form, so
        // both must be ready first.
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<ComboBox>("CustomerBox")!.ItemCount > 0 && !string.IsNullOrEmpty(view.FindControl<TextBox>("SaleNoBox")!.Text)));
        return (view, host, batch, depot);
    }

    private static async Task<string?> SaveAsync(SalesModuleView view, Window host, double amount, int status)
    {
        // The amount is written with the invariant culture, while the unit price "12,5" uses a
        // decimal comma. For 80 units that gives a total of 1000.
        view.FindControl<TextBox>("AmountBox")!.Text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        view.FindControl<TextBox>("UnitBox")!.Text = "adet";
        view.FindControl<TextBox>("UnitPriceBox")!.Text = "12,5";
        // The status index follows the `SaleStatusBox` order noted above.
        view.FindControl<ComboBox>("SaleStatusBox")!.SelectedIndex = status;
        TestUi.Click(view, "Kaydet");
        return await TestUi.TakeMessageAsync(host);
    }

    private static Task<double> StockAsync(long batch, long depot) => new DepotMovementsRepository().GetAvailableStockAsync(batch, depot, "adet");

    /// <summary>
    /// Selects the list's only sale so the next save updates it or "Sil" deletes it. `Single` also
    /// proves no second sale was created.
    /// </summary>
    private static SaleRow SelectOnlySale(SalesModuleView view)
    {
        var list = view.FindControl<ListBox>("SalesListBox")!;
        var row = list.ItemsSource!.Cast<SaleRow>().Single();
        list.SelectedItem = row;
        return row;
    }

    [AvaloniaFact]
    public async Task A_shipped_sale_checks_the_depot_stock_and_writes_its_exit()
    {
        var (view, host, batch, depot) = await OpenAsync();
        try
        {
            Assert.Equal($"SAT-{DateTime.Today.Year}-0001", view.FindControl<TextBox>("SaleNoBox")!.Text);
            // 150 is more than the 100 in stock, so a shipped sale is refused.
            Assert.Equal("Bu partinin seçili depoda yeterli stoğu yok.", await SaveAsync(view, host, 150, Shipped));

            view.FindControl<TextBox>("AmountBox")!.Text = "80";
            // Typing the amount recomputes the total: 80 × 12.5 = 1000.
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBox>("TotalAmountBox")!.Text == "1000"));
            Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host, 80, Shipped));
            var sale = SelectOnlySale(view);
            Assert.Equal(1000, sale.ToplamTutar);
            Assert.NotNull(sale.DepoHareketiId);
            // The shipped sale wrote a depot exit and stores its id, so 100 − 80 = 20 remain.
            Assert.Equal(20, await StockAsync(batch, depot));

            // The sale is still selected, so this save updates it to 100 instead of adding
            // another. Its exit is replaced, not added to, which leaves 0.
            Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host, 100, Shipped));
            Assert.Equal(0, await StockAsync(batch, depot));

            SelectOnlySale(view);
            TestUi.Click(view, "Sil");
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<ListBox>("SalesListBox")!.ItemCount == 0));
            // Deleting the sale removes its exit, so all 100 units are back.
            Assert.Equal(100, await StockAsync(batch, depot));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task An_approved_sale_touches_no_stock()
    {
        var (view, host, batch, depot) = await OpenAsync();
        try
        {
            // An approved sale may exceed the stock (150 of 100) because it writes no exit.
            Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host, 150, Approved));
            Assert.Null(SelectOnlySale(view).DepoHareketiId);
            Assert.Equal(100, await StockAsync(batch, depot));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task A_destroyed_batch_cannot_be_sold()
    {
        var (view, host, _, _) = await OpenAsync("İmha Edildi");
        try
        {
            Assert.Equal("İptal veya imha edilmiş partiler için satış açılamaz.", await SaveAsync(view, host, 10, Approved));
            using var con = TestSetup.Db();
            // The refused save must leave no row in `Satislar`.
            Assert.Equal(0, con.ExecuteScalar<long>("SELECT COUNT(*) FROM Satislar"));
        }
        finally { TestUi.CloseAll(); }
    }
}
