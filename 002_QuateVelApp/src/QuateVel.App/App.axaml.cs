/*
 * Drives the desktop window flow. A splash window shows first, and after a delay the startup path
 * checks the license, then whether any user exists, then whether a remembered session can be
 * restored. Depending on the result it shows the activation, setup, login or main window. Each
 * switch makes the new window the lifetime's MainWindow and shows it before closing the previous
 * one. The signed-in user is kept in a field so the shutdown handler can hand it to the shutdown
 * backup.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using QuateVel.App.Services;
using Avalonia.Threading;

namespace QuateVel.App;

public partial class App : Application
{
    /// <summary>
    /// Both custom variants inherit from Dark, so any resource not defined for them falls back to
    /// the dark theme.
    /// </summary>
    public static readonly ThemeVariant BrownThemeVariant = new("Brown", ThemeVariant.Dark);
    public static readonly ThemeVariant AmberThemeVariant = new("Amber", ThemeVariant.Dark);


    private readonly AuthService _authService = new();
    private readonly BackupService _backupService = new();
    /// <summary>
    /// Set on sign-in or on session restore and cleared on sign-out, so it is null when nobody is
    /// signed in at shutdown.
    /// </summary>
    private AuthenticatedUser? _activeUser;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownRequested += Desktop_ShutdownRequested;

            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            splash.Show();

            // Posting lets the splash render first; the 1.8 second wait and the whole startup path
            // then run on the UI thread, where creating windows is allowed.
            Dispatcher.UIThread.Post(async () =>
            {
                await Task.Delay(1800);
                await ShowStartupWindowAsync(splash);
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    public async Task CompleteAuthenticationAsync(Avalonia.Controls.Window sourceWindow, AuthenticatedUser user)
    {
        _activeUser = user;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindow = new MainWindow(user);
            // The new window is shown before sourceWindow closes, so at least one window stays
            // open during the switch.
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
        }

        sourceWindow.Close();
        await Task.CompletedTask;
    }

    public async Task SignOutAsync(Avalonia.Controls.Window sourceWindow)
    {
        // The remembered session is cleared as well, so the next startup asks for a login instead
        // of restoring this user.
        _activeUser = null;
        await _authService.ClearRememberedSessionAsync();
        await ShowLoginWindowAsync(sourceWindow);
    }

    public async Task RetryStartupAfterLicenseAsync(Avalonia.Controls.Window sourceWindow)
    {
        await ShowStartupWindowAsync(sourceWindow);
    }

    private async Task ShowStartupWindowAsync(Avalonia.Controls.Window? windowToClose = null)
    {
        var license = await AppLicenseService.RefreshAsync(false);

        // Without a launchable license no user check or backup runs. The activation window can
        // call RetryStartupAfterLicenseAsync to rerun this whole path.
        if (!license.CanLaunch)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime licenseDesktop)
            {
                var activationWindow = new LicenseActivationWindow(license);
                licenseDesktop.MainWindow = activationWindow;
                activationWindow.Show();
                windowToClose?.Close();
            }

            return;
        }

        var hasAnyUser = await _authService.HasAnyUserAsync();

        if (hasAnyUser)
        {
            var rememberedUser = await _authService.TryRestoreRememberedSessionAsync();
            if (rememberedUser is not null)
            {
                _activeUser = rememberedUser;
                // Every licensed branch runs the startup backup before the next window appears.
                await _backupService.PerformStartupBackupIfEnabledAsync();

                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var mainWindow = new MainWindow(rememberedUser);
                    desktop.MainWindow = mainWindow;
                    mainWindow.Show();
                    windowToClose?.Close();
                }
            }
            else
            {
                await _backupService.PerformStartupBackupIfEnabledAsync();
                await ShowLoginWindowAsync(windowToClose);
            }
        }
        else
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                await _backupService.PerformStartupBackupIfEnabledAsync();

                var setupWindow = new InitialUserSetupWindow();
                desktop.MainWindow = setupWindow;
                setupWindow.Show();
                windowToClose?.Close();
            }
        }
    }

    private void Desktop_ShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        try
        {
            // The event handler cannot be async, so it waits on the task here, and shutdown
            // continues only once the backup ends or throws.
            _backupService.PerformShutdownBackupIfEnabledAsync(_activeUser).GetAwaiter().GetResult();
        }
        catch
        {
            // Shutdown backup must never block application shutdown.
        }
    }

    /// <summary>
    /// The work is synchronous; returning Task lets callers await it like the other window
    /// transitions.
    /// </summary>
    private Task ShowLoginWindowAsync(Avalonia.Controls.Window? windowToClose = null)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var loginWindow = new LoginWindow();
            desktop.MainWindow = loginWindow;
            loginWindow.Show();
            windowToClose?.Close();
        }

        return Task.CompletedTask;
    }
}
