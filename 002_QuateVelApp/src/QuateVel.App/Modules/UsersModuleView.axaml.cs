/*
 * A user-management screen that lists accounts, edits or creates one at a time, and, for users
 * whose role is Yonetici, edits a single business-profile record. The constructor binds the list
 * and role choices, then starts LoadAsync, which fills the rows from the service using the search
 * text and shows the total against the allowed maximum. The _selected field decides whether Save
 * creates or updates. Save and Deactivate first pass the license check, then report the service
 * result in a dialog, and on success clear the form and reload.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;

namespace QuateVel.App.Modules;

public partial class UsersModuleView : UserControl
{
    private readonly AuthenticatedUser _currentUser;
    private readonly UserManagementService _service = new();
    /// <summary>
    /// Bound to UsersListBox, so the Clear and Add calls in LoadAsync update the list on screen
    /// directly.
    /// </summary>
    private readonly ObservableCollection<UserListItem> _rows = [];
    /// <summary>
    /// Order matters: index 0 is the default in the constructor and ClearForm, and the fallback
    /// when a user's role is not in this list.
    /// </summary>
    private readonly IReadOnlyList<RoleOption> _roles =
    [
        new(Core.Security.UserRole.Yonetici, "Yönetici"),
        new(Core.Security.UserRole.Muhendis, "Mühendis"),
        new(Core.Security.UserRole.DepoSevkiyat, "Depo / Sevkiyat"),
        new(Core.Security.UserRole.Muhasebe, "Muhasebe")
    ];
    /// <summary>
    /// Null means new-user mode; set by list selection and reset by ClearForm.
    /// </summary>
    private UserListItem? _selected;
    /// <summary>
    /// Set before the await so that later reloads, such as one per keystroke in the search box, do
    /// not fetch the profile again.
    /// </summary>
    private bool _businessProfileLoaded;

    public UsersModuleView(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        BusinessProfileCard.IsVisible = _currentUser.Rol == Core.Security.UserRole.Yonetici;
        RoleComboBox.ItemsSource = _roles;
        RoleComboBox.SelectedIndex = 0;
        UsersListBox.ItemsSource = _rows;
        // A constructor cannot await, so the view is shown before the rows arrive.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!_businessProfileLoaded)
        {
            _businessProfileLoaded = true;
            await LoadBusinessProfileAsync();
        }
        var users = await _service.GetUsersAsync(SearchTextBox.Text);
        _rows.Clear();
        foreach (var user in users)
            _rows.Add(new UserListItem(user));

        // The total comes from the service, while _rows.Count reflects only the search filter. For
        // example, 2 matches out of 5 users with a maximum of 5 shows 2 listed and 5/5, plus the
        // limit-reached message.
        var count = await _service.GetUserCountAsync();
        var maxCount = UserManagementService.GetEffectiveMaxUserCount();
        CountTextBlock.Text = $"{_rows.Count} kullanıcı listeleniyor. Toplam kullanıcı: {count}/{maxCount}";
        InfoTextBlock.Text = count >= maxCount
            ? "Maksimum kullanıcı sayısına ulaşıldı"
            : "Kullanıcı ekleyin, düzenleyin ve aktiflik durumunu yönetin.";
    }

    private async Task LoadBusinessProfileAsync()
    {
        // Other roles leave the fields untouched; the card is hidden for them anyway.
        if (_currentUser.Rol != Core.Security.UserRole.Yonetici)
            return;

        var data = await _service.GetBusinessProfileAsync();
        if (data is null)
        {
            BusinessNameTextBox.Text = string.Empty;
            BusinessContactTextBox.Text = string.Empty;
            BusinessPhoneTextBox.Text = string.Empty;
            BusinessEmailTextBox.Text = string.Empty;
            BusinessAddressTextBox.Text = string.Empty;
            BusinessNotesTextBox.Text = string.Empty;
            BusinessProfileHintTextBlock.Text = "Henüz işletme bilgisi kaydedilmedi. Tek kayıt mantığıyla ilk bilgiyi oluşturabilirsiniz.";
            return;
        }

        BusinessNameTextBox.Text = data.IsletmeAdi;
        BusinessContactTextBox.Text = data.YetkiliAdSoyadi ?? string.Empty;
        BusinessPhoneTextBox.Text = data.Telefon ?? string.Empty;
        BusinessEmailTextBox.Text = data.Eposta ?? string.Empty;
        BusinessAddressTextBox.Text = data.Adres ?? string.Empty;
        BusinessNotesTextBox.Text = data.Notlar ?? string.Empty;
        BusinessProfileHintTextBlock.Text = "İşletme bilgileri tek kayıt mantığıyla güncellenebilir.";
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KullaniciYonetimi))
            return;

        // If no RoleOption is selected, the role falls back to Muhendis.
        var role = (RoleComboBox.SelectedItem as RoleOption)?.Role ?? Core.Security.UserRole.Muhendis;

        if (_selected is null)
        {
            var result = await _service.CreateUserAsync(FullNameTextBox.Text, UsernameTextBox.Text, PasswordTextBox.Text, PasswordAgainTextBox.Text, role);
            if (!result.Success)
            {
                await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", result.Message ?? "Kullanıcı eklenemedi.");
                return;
            }
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "Kullanıcı oluşturuldu.");
        }
        else
        {
            // A null checkbox state is sent as inactive. The current user's id is passed along
            // with the target's id.
            var result = await _service.UpdateUserAsync(_selected.Id, _currentUser.Id, FullNameTextBox.Text, UsernameTextBox.Text, PasswordTextBox.Text, PasswordAgainTextBox.Text, role, IsActiveCheckBox.IsChecked ?? false);
            if (!result.Success)
            {
                await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", result.Message ?? "Kullanıcı güncellenemedi.");
                return;
            }
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "Kullanıcı güncellendi.");
        }

        ClearForm();
        await LoadAsync();
    }

    private async void Deactivate_Click(object? sender, RoutedEventArgs e)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KullaniciYonetimi))
            return;

        if (_selected is null)
        {
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "Pasif yapılacak kullanıcıyı seçin.");
            return;
        }

        // Reuses the update call with the stored name, username and role, null passwords and
        // active set to false, so unsaved edits in the form are ignored.
        var result = await _service.UpdateUserAsync(_selected.Id, _currentUser.Id, _selected.AdSoyad, _selected.KullaniciAdi, null, null, _selected.Role, false);
        if (!result.Success)
        {
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", result.Message ?? "Kullanıcı pasif yapılamadı.");
            return;
        }
        await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "Kullanıcı pasif yapıldı.");
        ClearForm();
        await LoadAsync();
    }

    private void New_Click(object? sender, RoutedEventArgs e)
    {
        ClearForm();
    }

    private void UsersListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // ClearForm sets SelectedItem to null, which raises this event; returning here keeps the
        // form empty.
        if (UsersListBox.SelectedItem is not UserListItem selected)
            return;

        _selected = selected;
        FullNameTextBox.Text = selected.AdSoyad;
        UsernameTextBox.Text = selected.KullaniciAdi;
        PasswordTextBox.Text = string.Empty;
        PasswordAgainTextBox.Text = string.Empty;
        IsActiveCheckBox.IsChecked = selected.AktifMi;
        RoleComboBox.SelectedItem = _roles.FirstOrDefault(x => x.Role == selected.Role) ?? _roles[0];
        EditModeTextBlock.Text = $"Düzenleme modu: #{selected.Id}";
    }

    /// <summary>
    /// Each text change reloads the whole list. An exception in an async void handler cannot reach
    /// a caller, so it is shown in a dialog here.
    /// </summary>
    private async void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "Hata: " + ex.Message);
        }
    }

    private async void SaveBusinessProfile_Click(object? sender, RoutedEventArgs e)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KullaniciYonetimi))
            return;

        // Checked again here even though the card is hidden for other roles.
        if (_currentUser.Rol != Core.Security.UserRole.Yonetici)
            return;

        var result = await _service.SaveBusinessProfileAsync(
            BusinessNameTextBox.Text,
            BusinessContactTextBox.Text,
            BusinessPhoneTextBox.Text,
            BusinessEmailTextBox.Text,
            BusinessAddressTextBox.Text,
            BusinessNotesTextBox.Text);

        if (!result.Success)
        {
            await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", result.Message ?? "İşletme bilgileri kaydedilemedi.");
            return;
        }

        await DialogService.ShowMessageAsync(GetWindow(), "Bilgi", "İşletme bilgileri kaydedildi.");
        // Called directly rather than through LoadAsync, because the load flag would otherwise
        // skip it; the fields are refreshed with the saved values.
        await LoadBusinessProfileAsync();
    }

    /// <summary>
    /// Returns the form to new-user mode. The active flag defaults to true and the role to the
    /// first entry.
    /// </summary>
    private void ClearForm()
    {
        _selected = null;
        UsersListBox.SelectedItem = null;
        FullNameTextBox.Text = string.Empty;
        UsernameTextBox.Text = string.Empty;
        PasswordTextBox.Text = string.Empty;
        PasswordAgainTextBox.Text = string.Empty;
        IsActiveCheckBox.IsChecked = true;
        RoleComboBox.SelectedIndex = 0;
        EditModeTextBlock.Text = "Yeni kullanıcı modu";
    }

    /// <summary>
    /// Throws when the control is not attached to a visual tree. The cast assumes the root is a
    /// Window.
    /// </summary>
    private Window GetWindow()
        => (Window)(VisualRoot ?? throw new InvalidOperationException("Pencere bulunamadı."));

    private sealed record RoleOption(Core.Security.UserRole Role, string Label)
    {
        /// <summary>
        /// The combo box shows the Label text because it renders items with ToString.
        /// </summary>
        public override string ToString() => Label;
    }
}
