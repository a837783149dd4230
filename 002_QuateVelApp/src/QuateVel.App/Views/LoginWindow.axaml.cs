/*
 * Login window code-behind: sign-in checks credentials through the auth service and shows the
 * returned message, or a fallback, on failure. On success it saves the remember-me choice, then
 * passes the user to the application to finish authentication. Forgot-password opens only when the
 * recovery service allows it and the user confirms. It then builds a recovery request and shows it
 * in a modal window, with missing data or exceptions reported in dialogs.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using QuateVel.App.Services;

namespace QuateVel.App;

public partial class LoginWindow : Window
{
    private readonly AuthService _authService = new();
    private readonly AdminRecoveryService _adminRecoveryService = new();

    public LoginWindow()
    {
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        LoadBrandImage();
    }

    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        // Hides the error from a previous attempt so a stale message doesn't stay on screen after
        // a retry.
        ErrorTextBlock.IsVisible = false;

        var result = await _authService.SignInAsync(UsernameTextBox.Text, PasswordTextBox.Text);
        if (!result.Success || result.User is null)
        {
            ErrorTextBlock.Text = result.Message ?? "Giriş bilgileri hatalı veya kullanıcı pasif.";
            ErrorTextBlock.IsVisible = true;
            return;
        }

        // Runs only after a successful sign-in. IsChecked is nullable, so only an explicit true
        // counts as remember-me.
        await _authService.SetRememberedSessionAsync(result.User, RememberMeCheckBox.IsChecked == true);
        await ((App)Avalonia.Application.Current!).CompleteAuthenticationAsync(this, result.User);
    }

    private async void ForgotPassword_Click(object? sender, RoutedEventArgs e)
    {
        if (!await _adminRecoveryService.CanOpenRecoveryAsync())
        {
            await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", "Sistemde birden fazla aktif yönetici bulundu. Şifre sıfırlama işlemi diğer yönetici tarafından Kullanıcılar modülünden yapılmalıdır.");
            return;
        }

        if (!await DialogService.ShowConfirmationAsync(this, "Şifre Kurtarma", "Bu işlem yalnızca tüm yönetici erişimi kaybedildiyse kullanılmalıdır. Başka bir yönetici erişimi varsa Kullanıcılar modülünden şifre sıfırlayın."))
        {
            return;
        }

        try
        {
            var request = await _adminRecoveryService.GenerateRecoveryRequestAsync();

            // Each missing field gets its own message. The request window opens only when the
            // machine id, license key and company name are all present.
            if (string.IsNullOrWhiteSpace(request.MachineId))
            {
                await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", "Makine kimliği alınamadığı için kurtarma talep kodu oluşturulamadı.");
                return;
            }

            if (string.IsNullOrWhiteSpace(request.LicenseKey) || string.IsNullOrWhiteSpace(request.CompanyName))
            {
                await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", "Lisans bilgileri okunamadığı için kurtarma talep kodu oluşturulamadı.");
                return;
            }

            var requestWindow = new RecoveryRequestWindow(request);
            await requestWindow.ShowDialog(this);
        }
        catch (Exception ex)
        {
            await DialogService.ShowMessageAsync(this, "Şifre Kurtarma", "Kurtarma talep kodu oluşturulamadı.\n" + ex.Message);
        }
    }

    private void LoadBrandImage()
    {
        // If none of the candidate names resolves to a path, the brand image stays unset.
        var brandImagePath = Branding.FindOptionalAsset(
            "quatevel-about-logo.png",
            "quatevel-login-logo.png",
            "quatevel-logo.png",
            "quatevel-wordmark.png");

        if (brandImagePath is not null)
        {
            BrandImage.Source = new Bitmap(brandImagePath);
        }
    }
}
