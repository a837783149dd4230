/*
 * Exercises user management, account settings, password recovery, the licence pages and the update
 * check through real windows driven headless. Most tests begin with FreshWithAdminAsync, which
 * gives a new data folder holding one administrator and resets the cached licence status so
 * nothing from an earlier test leaks in. Outcomes are read from dialog texts and named controls,
 * then confirmed through repositories or a fresh sign-in. The update test runs a local
 * UpdateStubServer on a free port, reaches it through the QUATEVEL_UPDATE_MANIFEST_URL environment
 * variable and clears that variable when done.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using QuateVel.App;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;
using QuateVel.Licensing;
using QuateVel.Stubs.UpdateServer;
using Xunit;

namespace QuateVel.Tests;

public class UsersAndLicenceTests
{
    /// <summary>
    /// The licence cache is reset before the administrator is created; User is taken with ! because
    /// creating the first administrator is expected to succeed on an empty database.
    /// </summary>
    private static async Task<AuthenticatedUser> FreshWithAdminAsync()
    {
        TestSetup.FreshDataFolder();
        SetLicenceStatus(new LicenseRuntimeInfo { Mode = LicenseMode.Blocked, StatusText = "Lisans durumu henüz yüklenmedi." });
        var result = await new AuthService().CreateInitialAdministratorAsync("Ayşe Yılmaz", "ayse", "eski123", "eski123");
        return result.User!;
    }

    /// <summary>
    /// Writes AppLicenseService's private static _current by reflection; the ! makes a renamed
    /// field fail loudly as a null reference.
    /// </summary>
    private static void SetLicenceStatus(LicenseRuntimeInfo status) =>
        typeof(AppLicenseService).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, status);

    private static async Task<(UsersModuleView View, Window Host)> OpenUsersAsync(AuthenticatedUser admin)
    {
        var view = new UsersModuleView(admin);
        var host = TestUi.Host(view);
        // A non-empty user count text marks the end of the page's first load.
        Assert.True(await TestUi.WaitUntil(() => !string.IsNullOrEmpty(view.FindControl<TextBlock>("CountTextBlock")!.Text)));
        return (view, host);
    }

    [AvaloniaFact]
    public async Task In_demo_the_users_page_refuses_a_second_user()
    {
        var admin = await FreshWithAdminAsync();
        var (view, host) = await OpenUsersAsync(admin);
        try
        {
            view.FindControl<TextBox>("FullNameTextBox")!.Text = "Mehmet Kaya";
            view.FindControl<TextBox>("UsernameTextBox")!.Text = "mehmet";
            view.FindControl<TextBox>("PasswordTextBox")!.Text = "sifre123";
            view.FindControl<TextBox>("PasswordAgainTextBox")!.Text = "sifre123";
            TestUi.Click(view, "Kaydet");

            // The page is expected to refuse the second user, and the stored count confirms
            // nothing was written.
            Assert.Contains("Maksimum kullanıcı sayısına ulaşıldı", await TestUi.TakeMessageAsync(host));
            Assert.Equal(1, await new UsersRepository().GetTotalCountAsync());
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Under_the_maximum_an_added_user_is_listed_on_the_page()
    {
        var admin = await FreshWithAdminAsync();
        var (view, host) = await OpenUsersAsync(admin);
        try
        {
            // The user is added through the service, not the form, and then found through the
            // search box.
            Assert.EndsWith("Toplam kullanıcı: 1/8", view.FindControl<TextBlock>("CountTextBlock")!.Text);
            var created = await new UserManagementService().CreateUserAsync("Mehmet Kaya", "mehmet", "sifre123", "sifre123", UserRole.DepoSevkiyat);
            Assert.True(created.Success, created.Message);

            view.FindControl<TextBox>("SearchTextBox")!.Text = "meh";
            var list = view.FindControl<ListBox>("UsersListBox")!;
            // The search applies asynchronously, so the test polls until the filtered list holds
            // the new user.
            Assert.True(await TestUi.WaitUntil(() => list.ItemsSource!.Cast<UserListItem>().Any(u => u.KullaniciAdi == "mehmet")));
            var row = list.ItemsSource!.Cast<UserListItem>().Single();
            Assert.Equal("Depo / Sevkiyat", row.RolGorunen);
            Assert.Equal("Evet", row.AktifDurum);
            Assert.True((await new AuthService().SignInAsync("mehmet", "sifre123")).Success);

            list.SelectedItem = row;
            // Role index 1 is expected to store UserRole.Muhendis, and clearing the check box
            // stores AktifMi 0.
            view.FindControl<ComboBox>("RoleComboBox")!.SelectedIndex = 1;
            view.FindControl<CheckBox>("IsActiveCheckBox")!.IsChecked = false;
            TestUi.Click(view, "Kaydet");
            // TextOf joins the dialog's texts with newlines, so only the first line is compared.
            Assert.Equal("Kullanıcı güncellendi.", (await TestUi.TakeMessageAsync(host))?.Split('\n')[0]);
            var stored = await new UsersRepository().GetByIdAsync(row.Id);
            Assert.Equal((UserRole.Muhendis, 0L), (stored!.GetRoleOrDefault(), stored.AktifMi));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task The_business_profile_is_saved_from_the_users_page()
    {
        var admin = await FreshWithAdminAsync();
        var (view, host) = await OpenUsersAsync(admin);
        try
        {
            view.FindControl<TextBox>("BusinessNameTextBox")!.Text = "Yeşil Fide A.Ş.";
            // The list is first filtered down to zero users, and the profile is still expected to
            // save.
            view.FindControl<TextBox>("SearchTextBox")!.Text = "yok";
            Assert.True(await TestUi.WaitUntil(() => view.FindControl<TextBlock>("CountTextBlock")!.Text!.StartsWith("0 ")));
            view.FindControl<TextBox>("BusinessPhoneTextBox")!.Text = "0232 000 00 00";
            TestUi.Click(view, "İşletme Bilgilerini Kaydet");
            Assert.Contains("İşletme bilgileri kaydedildi.", await TestUi.TakeMessageAsync(host));
            var profile = await new BusinessProfileRepository().GetAsync();
            Assert.Equal(("Yeşil Fide A.Ş.", "0232 000 00 00"), (profile!.IsletmeAdi, profile.Telefon));
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task The_last_administrator_cannot_be_deactivated_or_demoted()
    {
        var admin = await FreshWithAdminAsync();
        var (view, host) = await OpenUsersAsync(admin);
        try
        {
            var list = view.FindControl<ListBox>("UsersListBox")!;
            list.SelectedItem = list.ItemsSource!.Cast<UserListItem>().Single();
            // With the only administrator selected, making it passive must be refused with the
            // "Son aktif yönetici" message.
            TestUi.Click(view, "Pasif Yap");
            Assert.Contains("Son aktif yönetici", await TestUi.TakeMessageAsync(host));

            // The service is tried directly too: demoting the sole administrator must fail, and
            // the stored row keeps AktifMi 1 and the Yonetici role.
            var demote = await new UserManagementService().UpdateUserAsync(admin.Id, admin.Id, "Ayşe Yılmaz", "ayse", null, null, UserRole.Muhendis, true);
            Assert.False(demote.Success);
            var row = await new UsersRepository().GetByIdAsync(admin.Id);
            Assert.Equal(1, row!.AktifMi);
            Assert.Equal(UserRole.Yonetici, row.GetRoleOrDefault());
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task Hesabim_changes_the_name_and_the_new_password_signs_in()
    {
        var admin = await FreshWithAdminAsync();
        var main = new MainWindow(admin);
        main.Show();
        try
        {
            // The user menu is the flyout of the only button in the main window that has one;
            // Single throws if there are none or several.
            var userMenu = (Flyout)main.GetLogicalDescendants().OfType<Button>().Single(b => b.Flyout is not null).Flyout!;
            TestUi.Click((Control)userMenu.Content!, "Hesabım");
            Assert.True(await TestUi.WaitUntil(() => TestUi.Dialogs(main).OfType<AccountSettingsWindow>().Any()));
            var window = TestUi.Dialogs(main).OfType<AccountSettingsWindow>().Single();
            window.FindControl<TextBox>("FullNameTextBox")!.Text = "Ayşe Demir";
            window.FindControl<TextBox>("PasswordTextBox")!.Text = "yeni456";
            // The repeat password differs by one character, so the mismatch must appear inline in
            // ErrorTextBlock rather than in a dialog.
            window.FindControl<TextBox>("PasswordAgainTextBox")!.Text = "yeni45";
            TestUi.Click(window, "Kaydet");
            var error = window.FindControl<TextBlock>("ErrorTextBlock")!;
            Assert.True(await TestUi.WaitUntil(() => error.IsVisible));
            Assert.Equal("Şifreler eşleşmiyor.", error.Text);

            window.FindControl<TextBox>("PasswordAgainTextBox")!.Text = "yeni456";
            TestUi.Click(window, "Kaydet");
            var header = main.FindControl<TextBlock>("CurrentUserText")!;
            // Saving updates the header name in the main window, and afterwards only the new
            // password signs in.
            Assert.True(await TestUi.WaitUntil(() => header.Text == "Ayşe Demir"));

            var auth = new AuthService();
            Assert.False((await auth.SignInAsync("ayse", "eski123")).Success);
            var signIn = await auth.SignInAsync("ayse", "yeni456");
            Assert.True(signIn.Success);
            Assert.Equal("Ayşe Demir", signIn.User!.AdSoyad);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task In_demo_forgot_password_makes_no_request_code()
    {
        await FreshWithAdminAsync();
        var login = new LoginWindow();
        login.Show();
        try
        {
            TestUi.Click(login, "Şifremi Unuttum");
            // After the confirmation is accepted, the page is expected to report that the licence
            // data could not be read and to open no RecoveryRequestWindow.
            Assert.NotNull(await TestUi.AnswerAsync(login, "Devam Et"));
            Assert.Contains("Lisans bilgileri okunamadığı", await TestUi.TakeMessageAsync(login));
            Assert.DoesNotContain(TestUi.Dialogs(login), w => w is RecoveryRequestWindow);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task A_recovery_response_that_does_not_verify_is_refused_and_the_password_stays()
    {
        var admin = await FreshWithAdminAsync();
        // Built by hand with this machine's id; the window is expected to show its
        // RecoveryRequestCode unchanged.
        var request = new AdminRecoveryRequestInfo
        {
            MachineId = MachineIdentityService.GetMachineId(),
            LicenseKey = "QV-TEST-0001",
            CompanyName = "Yeşil Fide",
            RequestTimeUtc = DateTime.UtcNow,
            Nonce = "n0nce",
            RequestHash = "ABCDEF",
            RecoveryRequestCode = "TALEP-KODU",
        };
        // The response mirrors every request field and expires in an hour, but its signature was
        // not issued for it, so verification is expected to reject it.
        var forged = JsonSerializer.Serialize(new RecoveryResponsePayload
        {
            MachineId = request.MachineId,
            LicenseKey = request.LicenseKey,
            CompanyName = request.CompanyName,
            IssuedAtUtc = DateTime.UtcNow,
            ExpiresAtUtc = DateTime.UtcNow.AddHours(1),
            Nonce = request.Nonce,
            RequestHash = request.RequestHash,
            RecoveryAction = "ResetAdminPassword",
            Signature = Convert.ToBase64String(new byte[256]).TrimEnd('='),
        });

        var window = new RecoveryRequestWindow(request);
        window.Show();
        try
        {
            Assert.Equal("TALEP-KODU", window.FindControl<TextBox>("RequestCodeTextBox")!.Text);
            // Encodes the JSON as unpadded base64url: padding removed, '+' turned into '-' and '/'
            // into '_', so "ab+c/d==" becomes "ab-c_d".
            window.FindControl<TextBox>("ResponseCodeTextBox")!.Text = Convert.ToBase64String(Encoding.UTF8.GetBytes(forged)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            window.FindControl<TextBox>("PasswordTextBox")!.Text = "YeniSifre9";
            window.FindControl<TextBox>("PasswordAgainTextBox")!.Text = "YeniSifre9";
            TestUi.Click(window, "Şifreyi Sıfırla");

            // On refusal the window stays open and the old password still signs in.
            Assert.Contains("Kod geçersiz.", await TestUi.TakeMessageAsync(window));
            Assert.True(window.IsVisible);
            Assert.True((await new AuthService().SignInAsync(admin.KullaniciAdi, "eski123")).Success);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task The_licence_page_shows_the_demo_status()
    {
        var main = new MainWindow(await FreshWithAdminAsync());
        main.Show();
        // The navigation click swaps ContentHost's content at once, so the view type is checked
        // without waiting.
        TestUi.Click(main.FindControl<Button>("LicenseInfoNavButton")!);
        var view = Assert.IsType<LicenseInfoModuleView>(main.FindControl<ContentControl>("ContentHost")!.Content);
        try
        {
            var info = view.FindControl<TextBlock>("InfoTextBlock")!;
            // Expected: demo mode with 14 days left, a one-user limit, this machine's id, at least
            // one device row, hidden device removal, and a view at least 1040 pixels wide within
            // the window.
            Assert.True(await TestUi.WaitUntil(() => info.Text?.StartsWith("Demo Modu aktif") == true));
            Assert.Contains("Kalan gün: 14", info.Text);
            Assert.Equal("Demo", view.FindControl<TextBox>("EditionTextBox")!.Text);
            Assert.Equal("1", view.FindControl<TextBox>("MaxUsersTextBox")!.Text);
            Assert.Equal(MachineIdentityService.GetMachineId(), view.FindControl<TextBox>("MachineIdTextBox")!.Text);
            Assert.Equal("1/1", view.FindControl<TextBlock>("ActiveUserCountTextBlock")!.Text);
            Assert.False(view.FindControl<Button>("RemoveDeviceButton")!.IsVisible);
            Assert.NotEmpty(view.FindControl<DataGrid>("DevicesGrid")!.GetVisualChildren());
            Assert.InRange(view.Bounds.Width, 1040, main.Width);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task The_activation_window_tries_the_licence_again()
    {
        await FreshWithAdminAsync();
        // Opened with an expired status; "Tekrar Dene" reloads the licence, after which both texts
        // are expected to show demo mode with 14 days left.
        var window = new LicenseActivationWindow(new LicenseRuntimeInfo { Mode = LicenseMode.Expired, StatusText = "Demo süresi doldu.", MachineId = "M-1" });
        window.Show();
        try
        {
            var status = window.FindControl<TextBlock>("StatusTextBlock")!;
            Assert.Equal("Demo süresi doldu.", status.Text);
            Assert.Equal("Demo aktif değil.", window.FindControl<TextBlock>("DemoInfoTextBlock")!.Text);

            TestUi.Click(window, "Tekrar Dene");
            Assert.True(await TestUi.WaitUntil(() => status.Text == "Demo modu etkin."));
            Assert.StartsWith("Demo modu etkin. Kalan gün: 14", window.FindControl<TextBlock>("DemoInfoTextBlock")!.Text);
        }
        finally { TestUi.CloseAll(); }
    }

    [AvaloniaFact]
    public async Task The_about_page_checks_the_stand_in_server_and_reports_an_unreachable_address()
    {
        // The returned folder is kept to find the downloaded installer under the app's Updates
        // directory.
        var data = TestSetup.FreshDataFolder();
        using var server = new UpdateStubServer(FreePort());
        // Set before the view is created, since the view reads the manifest on load, as the wait
        // on the latest version shows.
        Environment.SetEnvironmentVariable("QUATEVEL_UPDATE_MANIFEST_URL", server.ManifestUrl);
        var view = new AboutModuleView();
        var host = TestUi.Host(view);
        try
        {
            var latest = view.FindControl<TextBlock>("LatestVersionTextBlock")!;
            Assert.True(await TestUi.WaitUntil(() => latest.Text == "99.0.0"));
            Assert.Equal(server.ManifestUrl, view.FindControl<TextBlock>("UpdateChannelTextBlock")!.Text);
            Assert.Contains("Kullanıcı yönetimi iyileştirildi.", view.FindControl<TextBlock>("UpdateNotesTextBlock")!.Text);

            TestUi.Click(view, "Güncellemeleri Kontrol Et");
            Assert.Contains("Yeni sürüm bulundu: 99.0.0", await TestUi.TakeMessageAsync(host));

            TestUi.Click(view, "Güncellemeyi Kur");
            // After confirming, the installer file must exist even though starting the
            // installation is expected to fail.
            Assert.NotNull(await TestUi.AnswerAsync(host, "Devam Et"));
            Assert.Contains("Güncelleme kurulumu başlatılamadı", await TestUi.TakeMessageAsync(host));
            Assert.True(File.Exists(Path.Combine(data, "ExampleVendor", "QuateVel", "Updates", "QuateVel-Setup-99.0.0.exe")));

            // A fresh free port has nothing listening, so the next check fails, the status text is
            // replaced and the download button disabled.
            Environment.SetEnvironmentVariable("QUATEVEL_UPDATE_MANIFEST_URL", $"http://127.0.0.1:{FreePort()}/updates/quatevel/latest.json");
            TestUi.Click(view, "Güncellemeleri Kontrol Et");
            Assert.Contains("Güncelleme kontrolü başarısız", await TestUi.TakeMessageAsync(host));
            Assert.Equal("Güncelleme bilgisi alınamadı. Daha sonra tekrar deneyin.", view.FindControl<TextBlock>("UpdateStatusTextBlock")!.Text);
            Assert.False(view.FindControl<Button>("DownloadUpdateButton")!.IsEnabled);
        }
        finally
        {
            // Cleared so later tests do not reach this address.
            Environment.SetEnvironmentVariable("QUATEVEL_UPDATE_MANIFEST_URL", null);
            TestUi.CloseAll();
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port, which is read from the
        // bound endpoint and released for the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
