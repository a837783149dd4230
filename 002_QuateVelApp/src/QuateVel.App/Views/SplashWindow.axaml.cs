/*
 * Shows a splash window that loads its markup, applies the window icon, then swaps the text brand
 * panel for a bundled logo when that asset exists and decodes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace QuateVel.App;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // Must run before TryLoadLogo, whose FindControl lookups need the loaded markup.
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        TryLoadLogo();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void TryLoadLogo()
    {
        try
        {
            var logoUri = new System.Uri("avares://QUATEVEL/Assets/quatevel-logo.png");
            if (!AssetLoader.Exists(logoUri, null)) return;

            var logo = this.FindControl<Image>("LogoImage");
            var fallback = this.FindControl<StackPanel>("FallbackBrand");
            if (logo is null || fallback is null) return;

            using var ms = AssetLoader.Open(logoUri, null);
            // Visibility flips only after decoding succeeds, so a failed decode leaves the text
            // brand showing.
            logo.Source = new Bitmap(ms);
            logo.IsVisible = true;
            fallback.IsVisible = false;
        }
        catch
        {
            // logo opsiyonel — splash sade brand metinleriyle açılır.
        }
    }
}
