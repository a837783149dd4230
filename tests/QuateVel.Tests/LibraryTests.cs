/*
 * Plain xUnit tests of the data and licensing layers with no view involved. They cover creating
 * the schema and running that again unchanged, rebuilding an old depot movements table, demo
 * licence evaluation and its refusal of forged or edited files, and the LAN lease rules for the
 * first machine.
 */
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.Data;
using QuateVel.Licensing;
using Xunit;

namespace QuateVel.Tests;

public class LibraryTests
{
    /// <summary>
    /// Dumps every schema object as type, name and SQL in sorted order, so two dumps are equal only
    /// if nothing in the schema changed.
    /// </summary>
    private static string Schema()
    {
        using var con = TestSetup.Db();
        return string.Join("\n", con.Query<string>("SELECT type || ' ' || name || ' ' || IFNULL(sql, '') FROM sqlite_master ORDER BY type, name"));
    }

    [Fact]
    public void DbInit_creates_the_schema_and_runs_again_without_change()
    {
        TestSetup.FreshDataFolder();
        var first = Schema();
        foreach (var table in new[] { "Alanlar", "Tedarikciler", "Musteriler", "UretimPartileri", "UretimOlaylari", "DepoHareketleri", "Satislar", "Kullanicilar", "YedeklemeAyarlari", "YedeklemeLoglari", "BiyolojikAjanPartileri" })
            Assert.Contains($"table {table} ", first);

        // Running a second Initialize on the same database must leave the dump identical, so no
        // initialization step may recreate or alter objects that already exist.
        DbInit.Initialize();
        Assert.Equal(first, Schema());
    }

    [Fact]
    public void DbInit_rebuilds_a_legacy_depot_movements_table_and_sales_keep_their_foreign_key()
    {
        // The database starts uninitialized and gets an old DepoHareketleri table with PartiId NOT
        // NULL, which Initialize must rebuild.
        TestSetup.FreshDataFolder(initialize: false);
        using (var con = TestSetup.Db())
            con.Execute("CREATE TABLE DepoHareketleri (Id INTEGER PRIMARY KEY AUTOINCREMENT, PartiId INTEGER NOT NULL, DepoId INTEGER NOT NULL, Miktar REAL NOT NULL, Birim TEXT NOT NULL);");

        DbInit.Initialize();

        using var check = TestSetup.Db();
        // After the rebuild PartiId allows null, the SQL stored for Satislar no longer mentions
        // any _Legacy table, and no DepoHareketleri_Legacy table is left behind.
        Assert.Equal(0, check.QuerySingle<long>("SELECT \"notnull\" FROM pragma_table_info('DepoHareketleri') WHERE name = 'PartiId'"));
        Assert.DoesNotContain("_Legacy", check.QuerySingle<string>("SELECT sql FROM sqlite_master WHERE name = 'Satislar'"));
        Assert.Equal(0, check.QuerySingle<long>("SELECT COUNT(*) FROM sqlite_master WHERE name = 'DepoHareketleri_Legacy'"));
    }

    [Fact]
    public async Task Licence_without_a_file_is_demo_and_tampering_is_refused()
    {
        var dir = TestSetup.FreshDataFolder();
        var manager = new LicenseManager();

        var demo = await manager.EvaluateAsync();
        Assert.Equal(LicenseMode.Demo, demo.Mode);
        Assert.True(demo.CanLaunch);
        // A fresh demo allows launch with 14 days, 100 records and 1 user.
        Assert.Equal(14, demo.DemoDaysRemaining);
        Assert.Equal(100, demo.RemainingRecordCount);
        Assert.Equal(1, demo.MaxUsers);

        var licenceFile = Path.Combine(dir, "QUATEVEL", "license.json");
        // A licence file with a made-up signature must not count as licensed and must not raise
        // the user limit above the demo's 1.
        await File.WriteAllTextAsync(licenceFile, """{"LicenseKey":"QV-TEST","CompanyName":"Sahte","EnableLanLease":false,"MaxUsers":50,"Edition":"Pro","Signature":"AAAA"}""");
        var forged = await manager.EvaluateAsync();
        Assert.NotEqual(LicenseMode.Licensed, forged.Mode);
        Assert.Equal(1, forged.MaxUsers);
        File.Delete(licenceFile);

        var stateFile = Path.Combine(dir, "QUATEVEL", "demo-state.json");
        var state = JsonNode.Parse(await File.ReadAllTextAsync(stateFile))!.AsObject();
        // The key is matched case-insensitively, so the test does not depend on how the state file
        // cases its names.
        var firstRun = state.First(x => string.Equals(x.Key, "FirstRunUtc", StringComparison.OrdinalIgnoreCase)).Key;
        // Moving the first-run time 30 days into the future counts as tampering: the mode becomes
        // Invalid and launch is refused.
        state[firstRun] = DateTime.UtcNow.AddDays(30).ToString("O");
        await File.WriteAllTextAsync(stateFile, state.ToJsonString());

        var tampered = await manager.EvaluateAsync();
        Assert.Equal(LicenseMode.Invalid, tampered.Mode);
        Assert.False(tampered.CanLaunch);
    }

    [Fact]
    public async Task Lan_lease_first_machine_is_admin_and_its_record_stays()
    {
        TestSetup.FreshDataFolder();
        var coordinator = new LicenseNetworkCoordinator();
        var licensed = new LicenseRuntimeInfo
        {
            Mode = LicenseMode.Licensed,
            CanLaunch = true,
            LicenseKey = "QV-LAN-TEST",
            MachineId = MachineIdentityService.GetMachineId(),
            EnableLanLease = true,
            MaxMachines = 4
        };

        // The first machine to evaluate a fresh LAN lease becomes the network admin, with one
        // active device.
        var status = await coordinator.EvaluateAsync(licensed, forceRefresh: true);
        Assert.True(status.IsNetworkAdmin);
        Assert.True(status.CanLaunch);
        Assert.Equal(1, status.ActiveDeviceCount);

        // The admin machine's own record cannot be removed, and an unknown machine id gives a
        // not-found refusal.
        var removeAdmin = await coordinator.RemoveDeviceAsync(status, licensed.MachineId);
        Assert.False(removeAdmin.Success);
        Assert.Equal("Yönetici bilgisayar kaydı kaldırılamaz.", removeAdmin.Message);

        var removeUnknown = await coordinator.RemoveDeviceAsync(status, "BILINMEYEN");
        Assert.False(removeUnknown.Success);
        Assert.Equal("Cihaz kaydı bulunamadı.", removeUnknown.Message);
    }
}
