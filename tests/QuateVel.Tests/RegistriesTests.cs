/*
 * Headless Avalonia tests for the registry modules: areas, suppliers, customers and depots. Each
 * test starts from a fresh data folder, fills named controls, and clicks "Kaydet" or "Sil". It
 * then checks the reported message, the list box rows and, in places, the tables. Messages differ
 * by module: suppliers answer "Kayit basarili." without Turkish letters, the others "Kayıt
 * başarılı.", so asserts must use each module's exact text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class RegistriesTests
{
    /// <summary>
    /// Snapshot of the list's ItemsSource. It is empty when ItemsSource is null or of another
    /// element type, so it can be polled before loading finishes.
    /// </summary>
    private static List<T> Items<T>(ListBox list) => (list.ItemsSource as IEnumerable<T>)?.ToList() ?? [];

    /// <summary>
    /// Clicks "Kaydet" and returns the next message from the host. Every save in this file goes
    /// through this helper.
    /// </summary>
    private static async Task<string?> SaveAsync(Control view, Window host)
    {
        TestUi.Click(view, "Kaydet");
        return await TestUi.TakeMessageAsync(host);
    }

    [AvaloniaFact]
    public async Task Areas_SaveUpdateDelete_AndEmptyName()
    {
        TestSetup.FreshDataFolder();
        var view = new AreasModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("AreasListBox")!;

        // Saving an empty form is refused with the name validation message.
        Assert.Equal("Ad boş olamaz.", await SaveAsync(view, host));

        view.FindControl<TextBox>("NameBox")!.Text = "Sera 1";
        // TypeBox index 1 is expected to be stored as "Parsel", and the comma input "125,5" as
        // 125.5.
        view.FindControl<ComboBox>("TypeBox")!.SelectedIndex = 1;
        view.FindControl<TextBox>("SizeBox")!.Text = "125,5";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        var row = Assert.Single(Items<AreaRow>(list));
        Assert.Equal(("Sera 1", "Parsel", 125.5), (row.Ad, row.Tur, row.Metrekare));

        list.SelectedItem = row;
        Assert.Equal("Sera 1", view.FindControl<TextBox>("NameBox")!.Text);
        view.FindControl<TextBox>("NameBox")!.Text = "Sera 2";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        row = Assert.Single(Items<AreaRow>(list));
        // Still one row after renaming, with the type unchanged, so the save updated the selected
        // area.
        Assert.Equal(("Sera 2", "Parsel"), (row.Ad, row.Tur));

        list.SelectedItem = row;
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Items<AreaRow>(list).Count == 0));
        using var con = TestSetup.Db();
        // The table count confirms the delete removed the row, not just the list entry.
        Assert.Equal(0, con.ExecuteScalar<long>("SELECT COUNT(*) FROM Alanlar"));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Areas_DeleteInUse_ShowsMessageAndKeepsArea()
    {
        TestSetup.FreshDataFolder();
        var areaId = await new AreasRepository().InsertAsync("Sera A", "Sera", null, null, null);
        using (var con = TestSetup.Db())
        {
            // Raw SQL inserts a batch pointing at the area, creating the reference that blocks the
            // delete.
            con.Execute("""
                INSERT INTO UretimPartileri (PartiNo, BaslangicTarihi, UrunAdi, KaynakTuru, AlanId, Durum, OlusturmaTarihi)
                VALUES ('P-1', '2025-01-01', 'Domates', 'Tohum', @areaId, 'Aktif', '2025-01-01')
                """, new { areaId });
        }

        var view = new AreasModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("AreasListBox")!;
        Assert.True(await TestUi.WaitUntil(() => Items<AreaRow>(list).Count == 1));

        list.SelectedItem = Items<AreaRow>(list)[0];
        TestUi.Click(view, "Sil");
        // The SQLite FOREIGN KEY error is expected as a "Hata:" message, and the area row is kept.
        var message = await TestUi.TakeMessageAsync(host);
        Assert.StartsWith("Hata:", message);
        Assert.Contains("FOREIGN KEY", message);
        Assert.True(host.IsVisible);
        using var check = TestSetup.Db();
        Assert.Equal(1, check.ExecuteScalar<long>("SELECT COUNT(*) FROM Alanlar"));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Suppliers_SaveUpdateDelete_FavoritesFirstAndFilter()
    {
        TestSetup.FreshDataFolder();
        var view = new SuppliersModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("SuppliersListBox")!;
        var name = view.FindControl<TextBox>("SupplierNameBox")!;

        name.Text = "Zeta Tohum";
        view.FindControl<CheckBox>("FavoriteBox")!.IsChecked = true;
        Assert.Equal("Kayit basarili.", await SaveAsync(view, host));
        name.Text = "Alfa Gübre";
        Assert.Equal("Kayit basarili.", await SaveAsync(view, host));
        // Zeta was saved first as a favorite and Alfa second. Zeta is listed before Alfa, so
        // favorites come first and the list is not purely alphabetical.
        Assert.Equal(new[] { "Zeta Tohum", "Alfa Gübre" }, Items<SupplierRow>(list).Select(x => x.Ad));

        // Toggling FavoritesOnlyBox reloads the list by itself, without a filter button.
        view.FindControl<CheckBox>("FavoritesOnlyBox")!.IsChecked = true;
        Assert.True(await TestUi.WaitUntil(() => Items<SupplierRow>(list).Count == 1));
        view.FindControl<CheckBox>("FavoritesOnlyBox")!.IsChecked = false;
        Assert.True(await TestUi.WaitUntil(() => Items<SupplierRow>(list).Count == 2));

        list.SelectedItem = Items<SupplierRow>(list).Single(x => x.Ad == "Alfa Gübre");
        name.Text = "Alfa Gübre A.Ş.";
        view.FindControl<TextBox>("PhoneBox")!.Text = "0555";
        Assert.Equal("Kayit basarili.", await SaveAsync(view, host));
        var updated = Items<SupplierRow>(list).Single(x => x.Ad == "Alfa Gübre A.Ş.");
        // The updated row keeps the new phone number along with the new name.
        Assert.Equal("0555", updated.Telefon);

        list.SelectedItem = updated;
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Items<SupplierRow>(list).Count == 1));
        // After the delete only Zeta remains, so the supplier row is removed, not deactivated.
        Assert.Equal("Zeta Tohum", Items<SupplierRow>(list)[0].Ad);
        host.Close();
    }

    [AvaloniaFact]
    public async Task Customers_SaveUpdatePassivate()
    {
        TestSetup.FreshDataFolder();
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("CustomersListBox")!;

        view.FindControl<TextBox>("CompanyNameBox")!.Text = "Yeşil Vadi Ltd.";
        view.FindControl<TextBox>("CityBox")!.Text = "Antalya";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        var row = Assert.Single(Items<CustomerRow>(list));
        // A new customer is active by default, with AktifMi equal to 1.
        Assert.Equal(1, row.AktifMi);

        list.SelectedItem = row;
        view.FindControl<TextBox>("CityBox")!.Text = "Mersin";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        row = Assert.Single(Items<CustomerRow>(list));
        Assert.Equal(("Yeşil Vadi Ltd.", "Mersin"), (row.FirmaAdi, row.Il));

        list.SelectedItem = row;
        TestUi.Click(view, "Sil");
        // "Sil" deactivates the customer: the row stays in the list with AktifMi 0.
        Assert.True(await TestUi.WaitUntil(() => Items<CustomerRow>(list).SingleOrDefault()?.AktifMi == 0));
        view.FindControl<CheckBox>("ActiveOnlyBox")!.IsChecked = true;
        // With ActiveOnlyBox ticked, the deactivated customer disappears from the list.
        Assert.True(await TestUi.WaitUntil(() => Items<CustomerRow>(list).Count == 0));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Customers_DuplicateGuard_RefusesNormalisedTwin_UntilOverride()
    {
        TestSetup.FreshDataFolder();
        await new CustomersRepository().InsertAsync("İstanbul Fide Ltd.", null, null, null, null, null, null, null, null, null, null, true);
        var view = new CustomersModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("CustomersListBox")!;
        var overrideBox = view.FindControl<CheckBox>("DuplicateOverrideBox")!;
        Assert.True(await TestUi.WaitUntil(() => Items<CustomerRow>(list).Count == 1));

        // Different case, extra spaces and a dotless i are expected to count as the same name as
        // the seeded "İstanbul Fide Ltd.".
        view.FindControl<TextBox>("CompanyNameBox")!.Text = "  istanbul   fide LTD. ";
        // The first save only warns and keeps the override box hidden. The second save asks for
        // the box to be ticked and shows it. Neither save inserts a row.
        Assert.Contains("Benzer firma kaydı bulundu", await SaveAsync(view, host));
        Assert.False(overrideBox.IsVisible);
        Assert.Contains("onay kutusunu", await SaveAsync(view, host));
        Assert.True(overrideBox.IsVisible);
        Assert.Single(Items<CustomerRow>(list));

        overrideBox.IsChecked = true;
        // With the override ticked, the near-duplicate is saved as a second row.
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        Assert.Equal(2, Items<CustomerRow>(list).Count);

        // A clearly different name saves as a third row.
        view.FindControl<TextBox>("CompanyNameBox")!.Text = "İstanbul Fidecilik";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        Assert.Equal(3, Items<CustomerRow>(list).Count);
        host.Close();
    }

    [AvaloniaFact]
    public async Task Depots_SaveUpdateDelete()
    {
        TestSetup.FreshDataFolder();
        var view = new DepotsModuleView();
        var host = TestUi.Host(view);
        var list = view.FindControl<ListBox>("DepotsListBox")!;

        view.FindControl<TextBox>("DepotNameBox")!.Text = "Karantina 1";
        // DepotTypeBox index 1 is expected to be stored as "Karantina". An unticked ActiveBox
        // becomes AktifMi 0, read back as a long.
        view.FindControl<ComboBox>("DepotTypeBox")!.SelectedIndex = 1;
        view.FindControl<TextBox>("CapacityBox")!.Text = "1500";
        view.FindControl<CheckBox>("ActiveBox")!.IsChecked = false;
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        var row = Assert.Single(Items<DepotRow>(list));
        Assert.Equal(("Karantina", 1500d, 0L), (row.Tur, row.Kapasite, row.AktifMi));

        list.SelectedItem = row;
        // Selecting the row loads its inactive state back into ActiveBox.
        Assert.False(view.FindControl<CheckBox>("ActiveBox")!.IsChecked);
        view.FindControl<CheckBox>("ActiveBox")!.IsChecked = true;
        view.FindControl<TextBox>("CapacityBox")!.Text = "2000,5";
        Assert.Equal("Kayıt başarılı.", await SaveAsync(view, host));
        row = Assert.Single(Items<DepotRow>(list));
        // Kapasite is nullable, hence the Value read; the comma input "2000,5" reads back as
        // 2000.5.
        Assert.Equal((2000.5, 1L), (row.Kapasite!.Value, row.AktifMi));

        // A non-numeric capacity refuses the whole save, so the name change is not stored and the
        // unchanged row can still be selected for delete.
        view.FindControl<TextBox>("CapacityBox")!.Text = "çok";
        view.FindControl<TextBox>("DepotNameBox")!.Text = "Depo X";
        Assert.Equal("Sayısal alanlardan biri geçersiz.", await SaveAsync(view, host));

        list.SelectedItem = row;
        TestUi.Click(view, "Sil");
        Assert.True(await TestUi.WaitUntil(() => Items<DepotRow>(list).Count == 0));
        host.Close();
    }
}
