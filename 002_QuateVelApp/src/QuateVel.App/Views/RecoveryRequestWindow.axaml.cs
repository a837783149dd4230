/*
 * Lets the user reset the admin password for a recovery request whose code is shown in the window.
 * The two password fields must match; then the request, the entered response code and the new
 * password go to AdminRecoveryService. The service's message is shown, and the window closes only
 * on success.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;

namespace QuateVel.App;

public partial class RecoveryRequestWindow : Window
{
    private readonly AdminRecoveryService _adminRecoveryService = new();
    private readonly AdminRecoveryRequestInfo _request;

    public RecoveryRequestWindow(AdminRecoveryRequestInfo request)
    {
        _request = request;
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        RequestCodeTextBox.Text = request.RecoveryRequestCode;
    }

    private async void Reset_Click(object? sender, RoutedEventArgs e)
    {
        // Ordinal comparison, so letter case counts; two empty fields are equal and go on to the
        // service.
        if (!string.Equals(PasswordTextBox.Text, PasswordAgainTextBox.Text, StringComparison.Ordinal))
        {
            await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", "Şifreler eşleşmiyor.");
            return;
        }

        var result = await _adminRecoveryService.ResetAdminPasswordWithRecoveryCodeAsync(_request, ResponseCodeTextBox.Text ?? string.Empty, PasswordTextBox.Text ?? string.Empty);
        await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", result.Message);
        if (result.IsSuccess)
        {
            Close();
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
