/*
 * Headless Avalonia tests of the backup settings screen and BackupService. Each test starts from a
 * fresh data folder holding one Yonetici user and a yedek base folder path. The tests drive the
 * view by control names and button captions and read dialogs through TestUi. They then check the
 * results on disk: settings saved and read back, the QUATEVEL_Backups subfolder, pruning to the
 * maximum count, a restore with its safety copy, and startup and exit backups.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class BackupTests
{
    /// <summary>
    /// Only returns the yedek path without creating the folder; saving the settings is what makes
    /// QUATEVEL_Backups appear, as the first test asserts.
    /// </summary>
    private static async Task<(AuthenticatedUser User, string Folder)> FreshAsync()
    {
        var dir = TestSetup.FreshDataFolder();
        var id = await new UsersRepository().InsertAsync("Yönetici Kişi", "yonetici", "x", UserRole.Yonetici, true);
        return (new AuthenticatedUser(id, "Yönetici Kişi", "yonetici", UserRole.Yonetici, null), Path.Combine(dir, "yedek"));
    }

    private static async Task<(BackupSettingsModuleView View, Window Host)> OpenAsync(AuthenticatedUser user)
    {
        var view = new BackupSettingsModuleView(user);
        var host = TestUi.Host(view);
        // Waiting for non-empty status text keeps the tests from reading controls before the view
        // has filled them.
        Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBox>("BackupStatusTextBox")!.Text is { Length: > 0 }));
        return (view, host);
    }

    /// <summary>
    /// Writes the settings straight through BackupService, bypassing the view. By default no
    /// automatic, startup or exit backup is enabled and the maximum is 20.
    /// </summary>
    private static Task SaveSettingsAsync(string? folder, bool auto = false, bool start = false, bool exit = false, int max = 20) =>
        new BackupService().SaveSettingsAsync(folder, auto, start, exit, max);

    private static void AddArea(string name, string? dbPath = null)
    {
        // Without a path this writes to the application database; with a path it writes to that
        // database file instead.
        using var con = new SqliteConnection(dbPath is null ? DbPaths.GetConnectionString() : $"Data Source={dbPath}");
        con.Execute("INSERT INTO Alanlar (Ad, Tur, OlusturmaTarihi) VALUES (@name, 'Sera', '2025-01-01')", new { name });
    }

    private static List<string> AreaNames(string? dbPath = null)
    {
        // Backup files are opened read-only, so checking them cannot change what was written.
        using var con = new SqliteConnection(dbPath is null ? DbPaths.GetConnectionString() : $"Data Source={dbPath};Mode=ReadOnly");
        return con.Query<string>("SELECT Ad FROM Alanlar ORDER BY Ad").ToList();
    }

    private static string[] BackupFiles(string folder) =>
        Directory.GetFiles(Path.Combine(folder, "QUATEVEL_Backups"), "QUATEVEL_Backup_*.db");

    [AvaloniaFact]
    public async Task Settings_SavedThroughView_AndReadBack()
    {
        var (user, folder) = await FreshAsync();
        var (view, host) = await OpenAsync(user);
        Assert.Equal("Klasör Seçilmedi", view.FindControl<TextBox>("BackupStatusTextBox")!.Text);

        // The chosen folder is set on the private field by reflection instead of through the
        // picker, so renaming that field breaks this test.
        typeof(BackupSettingsModuleView).GetField("_selectedBaseFolderPath", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(view, folder);
        view.FindControl<CheckBox>("AutoBackupCheckBox")!.IsChecked = true;
        view.FindControl<CheckBox>("BackupOnExitCheckBox")!.IsChecked = true;
        view.FindControl<NumericUpDown>("MaxBackupCountNumeric")!.Value = 7;
        TestUi.Click(view, "Ayarları Kaydet");
        Assert.Equal("Yedekleme ayarları kaydedildi.", await TestUi.TakeMessageAsync(host));
        host.Close();

        var saved = await new BackupService().GetSettingsAsync();
        // The tuple order is folder, automatic, startup, exit and maximum. Startup stays false
        // because its box was never ticked.
        Assert.Equal((folder, true, false, true, 7), (saved.KlasorYolu, saved.OtomatikYedeklemeAktifMi, saved.AcilistaYedekAl, saved.KapanistaYedekAl, saved.MaksimumYedekSayisi));
        Assert.True(Directory.Exists(Path.Combine(folder, "QUATEVEL_Backups")));

        (view, host) = await OpenAsync(user);
        // After the view is reopened, it shows the QUATEVEL_Backups subfolder rather than the base
        // folder that was saved.
        Assert.Equal(Path.Combine(folder, "QUATEVEL_Backups"), view.FindControl<TextBox>("BackupFolderTextBox")!.Text);
        Assert.Equal("Hazır", view.FindControl<TextBox>("BackupStatusTextBox")!.Text);
        Assert.True(view.FindControl<CheckBox>("AutoBackupCheckBox")!.IsChecked);
        Assert.False(view.FindControl<CheckBox>("BackupOnStartupCheckBox")!.IsChecked);
        Assert.True(view.FindControl<CheckBox>("BackupOnExitCheckBox")!.IsChecked);
        Assert.Equal(7m, view.FindControl<NumericUpDown>("MaxBackupCountNumeric")!.Value);
        host.Close();
    }

    [AvaloniaFact]
    public async Task ManualBackup_WritesReadableCopy_AndKeepsAtMostMaximum()
    {
        var (user, folder) = await FreshAsync();
        await SaveSettingsAsync(folder, max: 2);
        var backups = Path.Combine(folder, "QUATEVEL_Backups");
        // Two fake backups with old write times already fill the maximum of 2, so the new backup
        // must push out only the oldest one.
        var oldest = Path.Combine(backups, "QUATEVEL_Backup_2020-01-01_00-00-00.db");
        var older = Path.Combine(backups, "QUATEVEL_Backup_2020-01-02_00-00-00.db");
        File.WriteAllText(oldest, "x");
        File.WriteAllText(older, "x");
        File.SetLastWriteTimeUtc(oldest, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(older, new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        AddArea("Sera Yedek");

        var (view, host) = await OpenAsync(user);
        TestUi.Click(view, "Manuel Yedek Al");
        Assert.Equal("Yedekleme başarıyla tamamlandı.", await TestUi.TakeMessageAsync(host));

        var files = BackupFiles(folder);
        Assert.Equal(2, files.Length);
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(older));
        var created = Assert.Single(files, f => f != older);
        // The new name must match the same stamped pattern the fake files use, so changing the
        // naming also breaks the pruning setup above.
        Assert.Matches(@"^QUATEVEL_Backup_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.db$", Path.GetFileName(created));
        // The copy must be a readable database that holds the area added before the backup.
        Assert.Equal(new[] { "Sera Yedek" }, AreaNames(created));

        Assert.Equal(2, view.FindControl<ListBox>("BackupsListBox")!.ItemCount);
        Assert.Equal(Path.GetFileName(created), view.FindControl<TextBox>("LastBackupFileTextBox")!.Text);
        Assert.Equal("Başarılı", view.FindControl<TextBox>("BackupStatusTextBox")!.Text);
        var log = Assert.Single(view.FindControl<ListBox>("LogsListBox")!.Items.Cast<BackupSettingsModuleView.BackupLogItemViewModel>());
        Assert.Equal(("Manuel Yedekleme", "Başarılı", Path.GetFileName(created)), (log.IslemTuru, log.Durum, log.DosyaAdi));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Restore_BringsBackChosenBackup_WithSafetyCopy()
    {
        var (user, folder) = await FreshAsync();
        await SaveSettingsAsync(folder);
        AddArea("Eski Sera");
        // The backup taken between the two inserts holds only Eski Sera, so the later insert is
        // what the restore must remove.
        var backup = await new BackupService().CreateManualBackupAsync(user);
        Assert.True(backup.Success, backup.Message);
        AddArea("Yeni Sera");

        var (view, host) = await OpenAsync(user);
        var list = view.FindControl<ListBox>("BackupsListBox")!;
        Assert.False(view.FindControl<Button>("RestoreButton")!.IsEnabled);
        // Restore stays disabled until a backup is picked; index 0 is the only backup that exists
        // at this point.
        list.SelectedIndex = 0;
        Assert.True(view.FindControl<Button>("RestoreButton")!.IsEnabled);

        TestUi.Click(view.FindControl<Button>("RestoreButton")!);
        // The confirmation is answered with Devam Et, and its text is checked before the
        // completion message is read.
        Assert.Contains("seçilen yedekle değiştirecek", await TestUi.AnswerAsync(host, "Devam Et"));
        Assert.StartsWith("Geri yükleme tamamlandı.", await TestUi.TakeMessageAsync(host));

        Assert.Equal(new[] { "Eski Sera" }, AreaNames());
        // Before overwriting, the restore keeps a QUATEVEL_RestoreSafety copy of the current
        // database, which still holds both areas.
        var safety = Assert.Single(Directory.GetFiles(Path.Combine(folder, "QUATEVEL_Backups"), "QUATEVEL_RestoreSafety_*.db"));
        Assert.Equal(new[] { "Eski Sera", "Yeni Sera" }, AreaNames(safety));
        host.Close();
    }

    [AvaloniaFact]
    public async Task ManualBackup_WithoutFolder_IsRefused()
    {
        var (user, _) = await FreshAsync();
        var (view, host) = await OpenAsync(user);

        TestUi.Click(view, "Manuel Yedek Al");
        Assert.Equal("Yedekleme klasörü seçilmedi.", await TestUi.TakeMessageAsync(host));
        // A refused backup leaves the status unchanged but still writes one failed log entry.
        Assert.Equal("Klasör Seçilmedi", view.FindControl<TextBox>("BackupStatusTextBox")!.Text);
        var log = Assert.Single(view.FindControl<ListBox>("LogsListBox")!.Items.Cast<BackupSettingsModuleView.BackupLogItemViewModel>());
        Assert.Equal("Başarısız", log.Durum);
        host.Close();
    }

    [AvaloniaFact]
    public async Task StartAndExitBackups_RunOnlyWhenBothOptionsTicked()
    {
        var (user, folder) = await FreshAsync();
        var service = new BackupService();

        // Startup and exit backups need both the automatic flag and their own flag. Either flag
        // alone is rejected with a disabled message and writes no file.
        await SaveSettingsAsync(folder, auto: true, start: false, exit: false);
        Assert.Equal("Açılış yedeği devre dışı.", (await service.PerformStartupBackupIfEnabledAsync()).Message);
        await SaveSettingsAsync(folder, auto: false, start: true, exit: true);
        Assert.Equal("Açılış yedeği devre dışı.", (await service.PerformStartupBackupIfEnabledAsync()).Message);
        Assert.Equal("Kapanış yedeği devre dışı.", (await service.PerformShutdownBackupIfEnabledAsync(user)).Message);
        Assert.Empty(BackupFiles(folder));

        await SaveSettingsAsync(folder, auto: true, start: true, exit: true);
        var start = await service.PerformStartupBackupIfEnabledAsync();
        Assert.True(start.Success && File.Exists(start.FilePath), start.Message);
        var exit = await service.PerformShutdownBackupIfEnabledAsync(user);
        Assert.True(exit.Success && File.Exists(exit.FilePath), exit.Message);
        var logs = await service.GetRecentLogsAsync();
        // Recent logs come newest first, so the exit backup is listed before the startup one.
        Assert.Equal(new[] { "Kapanış Yedeği", "Açılış Yedeği" }, logs.Select(l => l.IslemTuru));
    }
}
