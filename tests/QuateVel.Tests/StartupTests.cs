/*
 * Headless tests of application start-up and the main window: first-run user setup, sign-in,
 * remembered sessions, licence refusal, the theme cycle, the calendar window and two XAML
 * converters. StartAsync attaches a desktop lifetime to Application.Current by reflection and runs
 * the start code. It waits until the splash window is replaced, then passes the lifetime to the
 * test body, and its finally block always detaches and disposes it. Tests prepare state before
 * starting (a fresh data folder, user rows, a session file or an edited demo-state file) and
 * assert which window type becomes MainWindow. The session file persists across consecutive
 * StartAsync calls within one test, which lets a single test follow a remembered login through
 * three starts.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Dapper;
using Microsoft.Data.Sqlite;
using QuateVel.App;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;
using Xunit;

namespace QuateVel.Tests;

public class StartupTests
{
    /// <summary>
    /// Application keeps its lifetime in this private field. Setting it by reflection lets each
    /// test attach its own desktop lifetime and clear it afterwards.
    /// </summary>
    private static readonly FieldInfo LifetimeField =
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>Runs the program's start (App.OnFrameworkInitializationCompleted) under a desktop lifetime, as Program.Main does.</summary>
    private static async Task StartAsync(Func<ClassicDesktopStyleApplicationLifetime, Task> body)
    {
        TestUi.CloseAll();
        // OnExplicitShutdown keeps the lifetime running while the splash, login and main windows
        // replace each other and close.
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        LifetimeField.SetValue(Application.Current, desktop);
        try
        {
            Application.Current!.OnFrameworkInitializationCompleted();
            // The splash must be the first main window. Start-up is finished once MainWindow is
            // something else and the splash has been hidden.
            var splash = Assert.IsType<SplashWindow>(desktop.MainWindow);
            Assert.True(splash.IsVisible);
            Assert.True(await TestUi.WaitUntil(() => desktop.MainWindow is not SplashWindow));
            Assert.False(splash.IsVisible);
            await body(desktop);
        }
        finally
        {
            TestUi.CloseAll();
            // The lifetime is cleared and disposed even when the body fails, so the next start
            // begins without a leftover lifetime.
            LifetimeField.SetValue(Application.Current, null);
            desktop.Dispose();
        }
    }

    private static async Task CreateUserAsync(string username = "ayse", string password = "gizli123")
    {
        // Inserts an active manager with a hashed password, so start-up finds an existing account
        // and shows the login window instead of first-run setup.
        var id = await new UsersRepository().InsertAsync("Ayşe Kaya", username, PasswordHasher.Hash(password), UserRole.Yonetici, true);
        Assert.True(id > 0);
    }

    private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static async Task<MainWindow> WaitForMainWindowAsync(ClassicDesktopStyleApplicationLifetime desktop)
    {
        Assert.True(await TestUi.WaitUntil(() => desktop.MainWindow is MainWindow));
        return (MainWindow)desktop.MainWindow!;
    }

    private static async Task SignInAsync(LoginWindow login, string password, bool remember = false)
    {
        Find<TextBox>(login, "UsernameTextBox").Text = "ayse";
        Find<TextBox>(login, "PasswordTextBox").Text = password;
        Find<CheckBox>(login, "RememberMeCheckBox").IsChecked = remember;
        TestUi.Click(login, "Giriş Yap");
        // The wait ends on either outcome (an error shown or the window hidden) and its result is
        // not asserted. Callers check which outcome happened.
        await TestUi.WaitUntil(() => Find<TextBlock>(login, "ErrorTextBlock").IsVisible || !login.IsVisible);
    }

    private static string SessionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUATEVEL", "session.json");

    [AvaloniaFact]
    public async Task First_run_creates_the_administrator_and_opens_the_control_panel()
    {
        TestSetup.FreshDataFolder();
        await StartAsync(async desktop =>
        {
            // With no users in a fresh folder, start-up opens the initial setup window.
            var setup = Assert.IsType<InitialUserSetupWindow>(desktop.MainWindow);
            Find<TextBox>(setup, "FullNameTextBox").Text = "Ayşe Kaya";
            Find<TextBox>(setup, "UsernameTextBox").Text = "ayse";
            Find<TextBox>(setup, "PasswordTextBox").Text = "gizli123";
            // The confirmation differs by one character, so creation must stop with the mismatch
            // error.
            Find<TextBox>(setup, "PasswordAgainTextBox").Text = "gizli124";
            TestUi.Click(setup, "Kullanıcıyı Oluştur");
            var error = Find<TextBlock>(setup, "ErrorTextBlock");
            Assert.True(await TestUi.WaitUntil(() => error.IsVisible));
            Assert.Equal("Şifreler eşleşmiyor.", error.Text);

            Find<TextBox>(setup, "PasswordAgainTextBox").Text = "gizli123";
            TestUi.Click(setup, "Kullanıcıyı Oluştur");
            var main = await WaitForMainWindowAsync(desktop);
            Assert.False(setup.IsVisible);
            Assert.IsType<ControlPanelModuleView>(Find<ContentControl>(main, "ContentHost").Content);
            Assert.Equal("Kontrol Paneli", Find<TextBlock>(main, "CurrentSectionText").Text);
            Assert.Equal("Ayşe Kaya", Find<TextBlock>(main, "CurrentUserText").Text);
            // The role is displayed as "Yönetici" but stored in the Rol column as "Yonetici".
            Assert.Equal("Yönetici", Find<TextBlock>(main, "CurrentRoleText").Text);
            Assert.False(string.IsNullOrEmpty(Find<TextBlock>(main, "ClockText").Text));
            Assert.True(await TestUi.WaitUntil(() => Find<Border>(main, "DemoStatusBadge").IsVisible));
            Assert.StartsWith("Demo Modu", Find<TextBlock>(main, "DemoStatusText").Text);

            using var con = TestSetup.Db();
            Assert.Equal("Yonetici", con.ExecuteScalar<string>("SELECT Rol FROM Kullanicilar WHERE KullaniciAdi = 'ayse'"));
        });
    }

    [AvaloniaFact]
    public async Task Login_refuses_a_wrong_password_and_the_right_one_opens_the_main_window()
    {
        TestSetup.FreshDataFolder();
        await CreateUserAsync();
        await StartAsync(async desktop =>
        {
            var login = Assert.IsType<LoginWindow>(desktop.MainWindow);
            await SignInAsync(login, "yanlis99");
            Assert.True(login.IsVisible);
            Assert.Equal("Giris bilgileri hatali veya kullanici pasif.", Find<TextBlock>(login, "ErrorTextBlock").Text);

            await SignInAsync(login, "gizli123");
            var main = await WaitForMainWindowAsync(desktop);
            Assert.False(login.IsVisible);
            Assert.Equal("Ayşe Kaya", Find<TextBlock>(main, "CurrentUserText").Text);
            // Signing in without "remember me" must not write the session file.
            Assert.False(File.Exists(SessionFile));
        });
    }

    [AvaloniaFact]
    public async Task Keep_signed_in_skips_the_login_and_signing_out_forgets_it()
    {
        TestSetup.FreshDataFolder();
        await CreateUserAsync();
        await StartAsync(async desktop =>
        {
            await SignInAsync(Assert.IsType<LoginWindow>(desktop.MainWindow), "gizli123", remember: true);
            await WaitForMainWindowAsync(desktop);
            // With "remember me" ticked, the session file is written. The second start below uses
            // it to skip the login window.
            Assert.True(File.Exists(SessionFile));
        });

        await StartAsync(async desktop =>
        {
            var main = Assert.IsType<MainWindow>(desktop.MainWindow);
            Assert.Equal("Ayşe Kaya", Find<TextBlock>(main, "CurrentUserText").Text);

            var menu = (Flyout)Find<Button>(main, "UserMenuButton").Flyout!;
            // "Kullanıcı Değiştir" sits inside the user-menu flyout's content, so the button is
            // found there. It must return to the login window and delete the session file.
            TestUi.Click(((Control)menu.Content!).GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Kullanıcı Değiştir")));
            Assert.True(await TestUi.WaitUntil(() => desktop.MainWindow is LoginWindow));
            Assert.False(main.IsVisible);
            Assert.False(File.Exists(SessionFile));
        });

        await StartAsync(desktop =>
        {
            // With the session forgotten, a third start must show the login window again.
            Assert.IsType<LoginWindow>(desktop.MainWindow);
            return Task.CompletedTask;
        });
    }

    [AvaloniaFact]
    public async Task A_remembered_user_who_was_deactivated_gets_the_login_window()
    {
        TestSetup.FreshDataFolder();
        await CreateUserAsync();
        var user = (await new AuthService().SignInAsync("ayse", "gizli123")).User!;
        // A session is remembered for the user, who is then deactivated directly in the table.
        await new AuthService().SetRememberedSessionAsync(user, true);
        using (var con = TestSetup.Db())
            con.Execute("UPDATE Kullanicilar SET AktifMi = 0");

        await StartAsync(desktop =>
        {
            Assert.IsType<LoginWindow>(desktop.MainWindow);
            // A remembered but inactive user gets the login window, and the stale session file is
            // removed.
            Assert.False(File.Exists(SessionFile));
            return Task.CompletedTask;
        });
    }

    [AvaloniaFact]
    public async Task A_demo_state_edited_by_hand_opens_the_licence_window_instead()
    {
        var folder = TestSetup.FreshDataFolder();
        // Refreshing the licence state first makes sure demo-state.json exists before it is
        // edited.
        await AppLicenseService.RefreshAsync();
        var stateFile = Path.Combine(folder, "QUATEVEL", "demo-state.json");
        var state = JsonNode.Parse(File.ReadAllText(stateFile))!.AsObject();
        // The property is matched ignoring case, so the test does not depend on how the file
        // spells "FirstRunUtc".
        var firstRun = state.First(p => p.Key.Equals("FirstRunUtc", StringComparison.OrdinalIgnoreCase)).Key;
        // The first-run time is set 30 days into the future, a value a genuine run could not have
        // written. Start-up must then refuse to launch and show the licence window.
        state[firstRun] = DateTime.UtcNow.AddDays(30).ToString("O");
        File.WriteAllText(stateFile, state.ToJsonString());

        await StartAsync(desktop =>
        {
            Assert.IsType<LicenseActivationWindow>(desktop.MainWindow);
            Assert.False(AppLicenseService.Current.CanLaunch);
            return Task.CompletedTask;
        });
    }

    private static MainWindow ShowMainWindow()
    {
        TestSetup.FreshDataFolder();
        var main = new MainWindow(new AuthenticatedUser(1, "Ayşe Kaya", "ayse", UserRole.Yonetici, null));
        main.Show();
        return main;
    }

    [AvaloniaFact]
    public async Task The_theme_button_cycles_dark_brown_amber_and_light()
    {
        var main = ShowMainWindow();
        try
        {
            var app = Application.Current!;
            var toggle = Find<Button>(main, "ThemeToggleButton");
            var seen = new List<(ThemeVariant?, string?, object?, IBrush?)>();
            // Each pass records the state before the click: the requested variant, the toggle
            // caption, the PrimaryBrush resource and the window background. Five passes cover one
            // full cycle plus a return to the start.
            for (var i = 0; i < 5; i++)
            {
                app.TryGetResource("PrimaryBrush", app.ActualThemeVariant, out var brush);
                seen.Add((app.RequestedThemeVariant, Find<TextBlock>(main, "ThemeToggleText").Text, brush, main.Background));
                TestUi.Click(toggle);
            }

            Assert.Equal(
                new ThemeVariant?[] { ThemeVariant.Dark, App.App.BrownThemeVariant, App.App.AmberThemeVariant, ThemeVariant.Light, ThemeVariant.Dark },
                seen.Select(s => s.Item1));
            // The caption names the theme the next click will select. For example, under Dark it
            // reads "Kahverengi Tema", and Brown follows.
            Assert.Equal(new[] { "Kahverengi Tema", "Amber Tema", "Açık Tema", "Zümrüt Tema", "Kahverengi Tema" }, seen.Select(s => s.Item2));
            // Each of the four themes must supply a PrimaryBrush with a distinct string form.
            Assert.Equal(4, seen.Take(4).Select(s => s.Item3?.ToString()).Distinct().Count());
            Assert.DoesNotContain(seen, s => s.Item4 is null or GradientBrush { GradientStops.Count: 0 });
        }
        finally
        {
            main.Close();
            // The theme is reset to Light even when an assertion fails, so later tests do not
            // inherit a changed theme.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
        }
    }

    [AvaloniaFact]
    public async Task The_calendar_button_opens_one_calendar_window()
    {
        TestUi.CloseAll();
        var main = ShowMainWindow();
        try
        {
            // The calendar button is found through its "Takvim" text block.
            var calendarButton = main.GetLogicalDescendants().OfType<Button>()
                .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Takvim"));
            TestUi.Click(calendarButton);
            Assert.True(await TestUi.WaitUntil(() => TestUi.Dialogs(main).Any(w => w is QuateVel.App.Tools.QuateVelCalendarWindow)));
            TestUi.Click(calendarButton);
            // The predicate never holds, so this call only waits out its 300 limit before the
            // second click is checked. Only one calendar dialog may exist after two clicks.
            await TestUi.WaitUntil(() => false, 300);
            Assert.Single(TestUi.Dialogs(main));
        }
        finally
        {
            TestUi.CloseAll();
        }
    }

    [AvaloniaFact]
    public void Yes_no_and_number_columns_read_what_the_rows_and_the_xaml_give()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var converter = (IValueConverter)Application.Current!.FindResource("BooleanYesNoConverter")!;
        // The converter is given long values, 1L and 0L, and must map them to "Evet" and "Hayır".
        Assert.Equal("Evet", converter.Convert(1L, typeof(string), null, culture));
        Assert.Equal("Hayır", converter.Convert(0L, typeof(string), null, culture));

        var number = (IValueConverter)Application.Current!.FindResource("NumberDisplayConverter")!;
        // The parameter gives the number of decimals. Under tr-TR, 12 with "0" gives "12", and
        // 12.5 with "2" gives "12,50" with a comma.
        Assert.Equal("12", number.Convert(12d, typeof(string), "0", culture));
        Assert.Equal("12,50", number.Convert(12.5d, typeof(string), "2", culture));
    }
}
