/*
 * Shows the signed-in user's account details and lets them submit a new name, username and
 * password. The constructor fills the fields from the given user. Save passes the field texts to
 * UpdateOwnProfileAsync: on success it stores the returned user and closes with true, otherwise it
 * shows the message and keeps the window open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Core.Security;

namespace QuateVel.App;

public partial class AccountSettingsWindow : Window
{
    private readonly UserManagementService _service = new();
    private readonly AuthenticatedUser _currentUser;

    public AccountSettingsWindow(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        Branding.ApplyWindowIcon(this);

        FullNameTextBox.Text = currentUser.AdSoyad;
        UsernameTextBox.Text = currentUser.KullaniciAdi;
        CurrentRoleTextBlock.Text = "Rol: " + currentUser.Rol.ToDisplayName();
        LastLoginTextBlock.Text = currentUser.SonGirisTarihi.HasValue
            ? $"Son giriş: {DisplayFormatter.DateTimeText(currentUser.SonGirisTarihi.Value)}"
            : "Son giriş: -";
    }

    /// <summary>
    /// Stays null unless Save succeeded, so callers should read it only after a true dialog result.
    /// </summary>
    public AuthenticatedUser? UpdatedUser { get; private set; }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Hides an earlier failure's message before the new attempt.
        ErrorTextBlock.IsVisible = false;
        var (success, message, updatedUser) = await _service.UpdateOwnProfileAsync(
            _currentUser.Id,
            FullNameTextBox.Text,
            UsernameTextBox.Text,
            PasswordTextBox.Text,
            PasswordAgainTextBox.Text);

        // A success flag with a null user also counts as failure, so Close(true) never runs
        // without UpdatedUser set.
        if (!success || updatedUser is null)
        {
            ErrorTextBlock.Text = message ?? "Hesap bilgileri güncellenemedi.";
            ErrorTextBlock.IsVisible = true;
            return;
        }

        UpdatedUser = updatedUser;
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
