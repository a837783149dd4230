/*
 * Configures the headless Avalonia application all tests run on, with save dialogs answered by
 * SaveDialogAnswer, and turns off parallel runs because tests share environment variables, static
 * state and the UI thread. Tests call FreshDataFolder first, then Db for direct SQL.
 */
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(QuateVel.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateVel.Tests;

public static class TestSetup
{
    /// <summary>
    /// Runs when the test assembly loads, before any test.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointLanDiscoveryAtThisMachine() => Environment.SetEnvironmentVariable("QUATEVEL_LAN_DISCOVERY_ADDRESS", "127.0.0.1");

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<QuateVel.App.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .With<Avalonia.Controls.Platform.IStorageProviderFactory>(SaveDialogAnswer.Instance);

    public static Microsoft.Data.Sqlite.SqliteConnection Db()
    {
        var con = new Microsoft.Data.Sqlite.SqliteConnection(QuateVel.Data.DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>Points LocalApplicationData at a new empty folder and creates the schema there.</summary>
    public static string FreshDataFolder(bool initialize = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "quatevel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, so the app's database
        // moves into this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        if (initialize) QuateVel.Data.DbInit.Initialize();
        return dir;
    }
}
