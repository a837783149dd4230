/*
 * Shows the license status passed in and lets the user import a license or recheck it; when an
 * import succeeds, or a recheck reports the app can launch, it hands itself to the application's
 * startup retry.
 */
using Avalonia.Controls;
using QuateVel.App.Services;

namespace QuateVel.App;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow(QuateVel.Licensing.LicenseRuntimeInfo status)
    {
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        // Must follow InitializeComponent, which creates the named controls that ApplyStatus
        // writes to.
        ApplyStatus(status);
    }

    private void ApplyStatus(QuateVel.Licensing.LicenseRuntimeInfo status)
    {
        StatusTextBlock.Text = status.StatusText;
        MachineIdTextBox.Text = status.MachineId;
        DemoInfoTextBlock.Text = status.IsDemo
            ? $"Demo modu etkin. Kalan gün: {status.DemoDaysRemaining} | Kalan kayıt hakkı: {status.RemainingRecordCount}"
            : "Demo aktif değil.";
    }

    private async void ImportLicense_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When the import returns false, the handler does nothing further and the window keeps its
        // current text.
        if (!await AppLicenseService.ImportFromPickerAsync(this))
        {
            return;
        }

        await ((App)Avalonia.Application.Current!).RetryStartupAfterLicenseAsync(this);
    }

    private async void Retry_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var status = await AppLicenseService.RefreshAsync(false);
        // The refreshed status is shown even when launch stays blocked.
        ApplyStatus(status);
        if (status.CanLaunch)
        {
            await ((App)Avalonia.Application.Current!).RetryStartupAfterLicenseAsync(this);
        }
    }

    private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
