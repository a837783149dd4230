/*
 * Collects a full name, username and password (entered twice) to create the first administrator
 * through AuthService. On failure the returned message, or a fallback, is shown; on success the
 * window and new user go to the application's CompleteAuthenticationAsync.
 */
using QuateVel.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

namespace QuateVel.App;

public partial class InitialUserSetupWindow : Window
{
    private readonly AuthService _authService = new();

    public InitialUserSetupWindow()
    {
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        LoadBrandImage();
    }

    private async void CreateUser_Click(object? sender, RoutedEventArgs e)
    {
        // Hides any earlier error so a retry starts clean.
        ErrorTextBlock.IsVisible = false;

        var (ok, message, user) =
            await _authService.CreateInitialAdministratorAsync(
                FullNameTextBox.Text,
                UsernameTextBox.Text,
                PasswordTextBox.Text,
                PasswordAgainTextBox.Text);

        // A null user counts as failure even when ok is true.
        if (!ok || user is null)
        {
            ErrorTextBlock.Text = message ?? "İlk kullanıcı oluşturulamadı.";
            ErrorTextBlock.IsVisible = true;
            return;
        }

        await ((App)Application.Current!).CompleteAuthenticationAsync(this, user);
    }

    private void LoadBrandImage()
    {
        var imagePath = Branding.FindOptionalAsset("quatevel-logo.png", "quatevel-wordmark.png");
        // The logo is optional; without a found file the image stays empty.
        if (imagePath is not null)
            BrandImage.Source = new Bitmap(imagePath);
    }
}
