/*
 * Drives the update section of an About panel and its contact buttons. On first attachment to the
 * visual tree it checks for updates once without dialogs. The check button repeats the check with
 * dialogs. Each successful check is stored in _lastUpdateResult, and that stored result is what
 * the download handler acts on. A confirmed download launches the installer through the update
 * service and then closes the owner window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using QuateVel.App.Services;

namespace QuateVel.App.Modules;

public partial class AboutModuleView : UserControl
{
    /// <summary>
    /// One service per view supplies the current version, the channel URL, the update check and the
    /// download-and-launch step.
    /// </summary>
    private readonly AppUpdateService _appUpdateService = new();
    /// <summary>
    /// Null until a check succeeds. A later check that throws leaves the older result here, but it
    /// also disables the download button.
    /// </summary>
    private AppUpdateCheckResult? _lastUpdateResult;
    /// <summary>
    /// Keeps the automatic check to the first attachment only, so re-attaching the view does not
    /// query again.
    /// </summary>
    private bool _updateSummaryLoaded;

    public AboutModuleView()
    {
        InitializeComponent();
        // This runs on every attach, and EnsureUpdateSummaryLoadedAsync filters it down to one
        // call. LoadUpdateSummaryAsync catches its own exceptions, so this async void handler does
        // not throw.
        AttachedToVisualTree += async (_, _) => await EnsureUpdateSummaryLoadedAsync();
        // Placeholder text shown until the first check finishes and overwrites it.
        InitializeUpdateSection();
    }

    private void InitializeUpdateSection()
    {
        CurrentVersionTextBlock.Text = _appUpdateService.CurrentVersion;
        LatestVersionTextBlock.Text = "-";
        PublishedAtTextBlock.Text = "-";
        UpdateChannelTextBlock.Text = _appUpdateService.UpdateChannelUrl;
        UpdateStatusTextBlock.Text = "Henüz güncelleme kontrolü yapılmadı.";
        UpdateNotesTextBlock.Text = "Yeni sürüm notları burada gösterilecek.";
        DownloadUpdateButton.IsEnabled = false;
    }

    private async System.Threading.Tasks.Task EnsureUpdateSummaryLoadedAsync()
    {
        if (_updateSummaryLoaded)
        {
            return;
        }

        // The flag is set before the await, so an attach during a running check does not start a
        // second one. A failed automatic check is not retried; only the button retries it.
        _updateSummaryLoaded = true;
        await LoadUpdateSummaryAsync(showDialogs: false);
    }

    private async void CheckUpdatesButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadUpdateSummaryAsync(showDialogs: true);
    }

    private async void DownloadUpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        // Rechecks the stored result rather than relying on the button's enabled state.
        if (_lastUpdateResult is null || !_lastUpdateResult.IsUpdateAvailable || !_lastUpdateResult.HasDownloadUrl)
        {
            return;
        }

        var owner = GetOwnerWindow();
        var confirmMessage = _lastUpdateResult.IsMandatoryUpdate
            ? $"Zorunlu güncelleme {_lastUpdateResult.LatestVersion} indirilecek ve kurulum başlatılacak. QuateVel kapanacak. Devam etmek istiyor musunuz?"
            : $"QuateVel {_lastUpdateResult.LatestVersion} sürümü indirilecek ve kurulum başlatılacak. QuateVel kapanacak. Devam etmek istiyor musunuz?";
        // Falls back to an ownerless dialog when no window can be found.
        var confirmed = owner is null
            ? await DialogService.ShowConfirmationAsync("QuateVel Güncelleme", confirmMessage)
            : await DialogService.ShowConfirmationAsync(owner, "QuateVel Güncelleme", confirmMessage);

        if (!confirmed)
        {
            return;
        }

        try
        {
            // Disabled while downloading so a second click cannot start a parallel install. It is
            // re-enabled only on failure.
            DownloadUpdateButton.IsEnabled = false;
            UpdateStatusTextBlock.Text = "Güncelleme paketi indiriliyor ve doğrulanıyor...";

            var result = await _appUpdateService.DownloadAndLaunchUpdateAsync(_lastUpdateResult);
            if (!result.Success)
            {
                DownloadUpdateButton.IsEnabled = true;
                UpdateStatusTextBlock.Text = result.Message;
                await ShowMessageAsync("QuateVel Güncelleme", result.Message);
                return;
            }

            UpdateStatusTextBlock.Text = result.Message;
            // Gives the final status text a moment to render before the window closes.
            await System.Threading.Tasks.Task.Delay(300);
            // With no owner window, nothing is closed and the view stays open.
            owner?.Close();
        }
        catch (Exception ex)
        {
            DownloadUpdateButton.IsEnabled = true;
            UpdateStatusTextBlock.Text = "Güncelleme başlatılamadı. İndirme bağlantısını ve kurulum paketini kontrol edin.";
            await ShowMessageAsync("QuateVel Güncelleme", "Güncelleme kurulumu başlatılamadı: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task LoadUpdateSummaryAsync(bool showDialogs)
    {
        try
        {
            // The status is set before the await so the user sees progress during the network
            // call.
            UpdateStatusTextBlock.Text = "Güncelleme durumu kontrol ediliyor...";
            var result = await _appUpdateService.CheckForUpdatesAsync();
            _lastUpdateResult = result;

            CurrentVersionTextBlock.Text = result.CurrentVersion;
            LatestVersionTextBlock.Text = result.LatestVersion;
            // PublishedAt may be null, which shows "-". Otherwise it is converted to local time
            // and formatted day.month.year hour:minute with tr-TR culture.
            PublishedAtTextBlock.Text = result.PublishedAt?
                .ToLocalTime()
                .ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) ?? "-";
            // Each note goes on its own bulleted line. An empty list shows a placeholder sentence
            // instead.
            UpdateNotesTextBlock.Text = result.Notes.Count == 0
                ? "Bu sürüm için yayınlanmış not bulunmuyor."
                : string.Join(Environment.NewLine, result.Notes.Select(note => "• " + note));
            // Both conditions are required. An available update without a download URL keeps the
            // button disabled.
            DownloadUpdateButton.IsEnabled = result.IsUpdateAvailable && result.HasDownloadUrl;

            // Mandatory is tested first, so a result that is also marked available gets the
            // mandatory wording.
            if (result.IsMandatoryUpdate)
            {
                UpdateStatusTextBlock.Text = $"Zorunlu güncelleme var. Mevcut sürüm: {result.CurrentVersion} | Yeni sürüm: {result.LatestVersion}";
                if (showDialogs)
                {
                    await ShowMessageAsync("QuateVel Güncelleme", $"Zorunlu güncelleme bulundu: {result.LatestVersion}");
                }
            }
            else if (result.IsUpdateAvailable)
            {
                UpdateStatusTextBlock.Text = $"Yeni bir QuateVel sürümü hazır. Mevcut sürüm: {result.CurrentVersion} | Yeni sürüm: {result.LatestVersion}";
                if (showDialogs)
                {
                    await ShowMessageAsync("QuateVel Güncelleme", $"Yeni sürüm bulundu: {result.LatestVersion}");
                }
            }
            else
            {
                UpdateStatusTextBlock.Text = $"QuateVel güncel. Kullanılan sürüm: {result.CurrentVersion}";
                if (showDialogs)
                {
                    await ShowMessageAsync("QuateVel Güncelleme", "Güncel sürümü kullanıyorsunuz.");
                }
            }
        }
        catch (Exception ex)
        {
            // Disabling here keeps a stale _lastUpdateResult from being downloaded after a failed
            // check.
            DownloadUpdateButton.IsEnabled = false;
            UpdateStatusTextBlock.Text = "Güncelleme bilgisi alınamadı. Daha sonra tekrar deneyin.";
            UpdateNotesTextBlock.Text = "Bağlantı veya manifest hatası nedeniyle sürüm notları yüklenemedi.";

            if (showDialogs)
            {
                await ShowMessageAsync("QuateVel Güncelleme", "Güncelleme kontrolü başarısız: " + ex.Message);
            }
        }
    }

    private void EmailButton_Click(object? sender, RoutedEventArgs e)
    {
        OpenExternal("mailto:contact@software-vendor.example");
    }

    private void WebButton_Click(object? sender, RoutedEventArgs e)
    {
        OpenExternal("https://software-vendor.example");
    }

    private Window? GetOwnerWindow()
    {
        // VisualRoot is the hosting window when attached. Otherwise the desktop lifetime's main
        // window is used, and any other lifetime yields null.
        if (VisualRoot is Window window)
        {
            return window;
        }

        return Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open mailto and https targets with their default
    /// handlers. Any failure to start is swallowed silently.
    /// </summary>
    private static void OpenExternal(string target)
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows an owned dialog when a window is available and an ownerless one otherwise, matching
    /// the confirmation logic in DownloadUpdateButton_Click.
    /// </summary>
    private System.Threading.Tasks.Task ShowMessageAsync(string title, string message)
    {
        var owner = GetOwnerWindow();
        return owner is null
            ? DialogService.ShowMessageAsync(title, message)
            : DialogService.ShowMessageAsync(owner, title, message);
    }
}
