/*
 * Main shell window that creates one view per module key up front, shows one at a time in
 * ContentHost and marks the matching sidebar button as selected. The same string keys join three
 * dictionaries (views, nav buttons, title and hint) and the set of modules the user's role allows.
 * That set decides both which buttons are visible and which keys ShowView accepts. The constructor
 * wires the theme, clock, authorization and license badge, then opens the first allowed view.
 * Toolbar handlers cycle themes, reuse a single calendar window, start the calculator, edit the
 * account and sign out.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using QuateVel.App.Modules;
using QuateVel.App.Services;
using QuateVel.App.Tools;
using QuateVel.Core.Security;
using QuateVel.Licensing;
using System.Diagnostics;

namespace QuateVel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Order matters: _themeIndex indexes this array, and ApplyTheme maps each index to a fixed
    /// button label.
    /// </summary>
    private static readonly ThemeVariant[] ThemeCycle =
    [
        ThemeVariant.Light,
        ThemeVariant.Dark,
        App.BrownThemeVariant,
        App.AmberThemeVariant
    ];

    private readonly DispatcherTimer _clockTimer;
    private AuthenticatedUser _currentUser;
    /// <summary>
    /// Every view is built once here and kept for the window's lifetime, so switching pages swaps
    /// existing instances rather than recreating them. The default comparer is case-sensitive,
    /// unlike _allowedModules.
    /// </summary>
    private readonly Dictionary<string, Control> _views;
    private readonly Dictionary<string, Button> _buttons;
    private readonly Dictionary<string, (string Title, string Hint)> _pageMeta;
    /// <summary>
    /// Case-insensitive, but a key still has to match _views and _buttons exactly to resolve,
    /// because those use the default comparer.
    /// </summary>
    private readonly HashSet<string> _allowedModules;
    private int _themeIndex;
    /// <summary>
    /// Null while no calendar is open; the window's Closed handler resets it so the next click
    /// creates a fresh one.
    /// </summary>
    private QuateVelCalendarWindow _calendarWindow;

    public MainWindow(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        _views = new Dictionary<string, Control>
        {
            ["control-panel"] = new ControlPanelModuleView(currentUser),
            ["areas"] = new AreasModuleView(),
            ["suppliers"] = new SuppliersModuleView(),
            ["seed-purchases"] = new SeedPurchasesModuleView(),
            ["ready-seedlings"] = new ReadySeedlingPurchasesModuleView(),
            ["production-batches"] = new ProductionBatchesModuleView(),
            ["production-planning"] = new ProductionPlanningModuleView(currentUser),
            ["production-events"] = new ProductionEventsModuleView(currentUser),
            ["plant-health-compliance"] = new PlantHealthComplianceModuleView(currentUser),
            ["depots"] = new DepotsModuleView(),
            ["stock-items"] = new StockItemsModuleView(),
            ["biological-agents"] = new BiologicalAgentsModuleView(),
            ["depot-movements"] = new DepotMovementsModuleView(),
            ["customers"] = new CustomersModuleView(),
            ["sales"] = new SalesModuleView(),
            ["users"] = new UsersModuleView(currentUser),
            ["license-info"] = new LicenseInfoModuleView(),
            ["backup-settings"] = new BackupSettingsModuleView(currentUser),
            ["about"] = new AboutModuleView()
        };

        _buttons = new Dictionary<string, Button>
        {
            ["control-panel"] = ControlPanelNavButton,
            ["areas"] = AreasNavButton,
            ["suppliers"] = SuppliersNavButton,
            ["seed-purchases"] = SeedPurchasesNavButton,
            ["ready-seedlings"] = ReadySeedlingsNavButton,
            ["production-batches"] = ProductionBatchesNavButton,
            ["production-planning"] = ProductionPlanningNavButton,
            ["production-events"] = ProductionEventsNavButton,
            ["plant-health-compliance"] = PlantHealthComplianceNavButton,
            ["depots"] = DepotsNavButton,
            ["stock-items"] = StockItemsNavButton,
            ["biological-agents"] = BiologicalAgentsNavButton,
            ["depot-movements"] = DepotMovementsNavButton,
            ["customers"] = CustomersNavButton,
            ["sales"] = SalesNavButton,
            ["users"] = UsersNavButton,
            ["license-info"] = LicenseInfoNavButton,
            ["backup-settings"] = BackupSettingsNavButton,
            ["about"] = AboutNavButton
        };

        _pageMeta = new Dictionary<string, (string Title, string Hint)>
        {
            ["control-panel"] = ("Kontrol Paneli", "Operasyon, stok, satış ve sistem durumunu tek ekranda izleyin."),
            ["areas"] = ("Alanlar", "Sera, parsel, yastık ve operasyon alanlarını yönetin."),
            ["suppliers"] = ("Tedarikçiler", "Tohum, fide ve diğer tedarik ilişkilerini tek merkezde yönetin."),
            ["seed-purchases"] = ("Tohum Alımları", "Tedarik, parti ve maliyet bağlarını üretim akışına bağlayın."),
            ["ready-seedlings"] = ("Hazır Fide Alımları", "Hazır fide girişlerini izlenebilir şekilde yönetin."),
            ["production-batches"] = ("Üretim Partileri", "Üretimin merkezindeki parti kayıtlarını ve durumlarını takip edin."),
            ["production-planning"] = ("Üretim Planlama", "Talep, kapasite ve tarihlere göre üretim akışını önceden planlayın."),
            ["production-events"] = ("Üretim Olayları", "Sulama, gübreleme ve saha olaylarını zaman çizelgesi mantığında kaydedin."),
            ["plant-health-compliance"] = ("Zararlı Organizma Kontrolü", "Bitki koruma, pestisit ve karantina kayıtlarını denetime hazır biçimde yönetin."),
            ["depots"] = ("Depolar", "Depo altyapısını, kapasiteyi ve karantina alanlarını yönetin."),
            ["stock-items"] = ("Stok Ürünleri", "İlaç, gübre, biyoteknik ürün ve sarf stok kartlarını yönetin."),
            ["biological-agents"] = ("Biyolojik Ajanlar", "Biyolojik mücadele ürünlerini raf ömrü, lot ve kullanım geçmişiyle takip edin."),
            ["depot-movements"] = ("Depo Hareketleri", "Parti bazlı stok giriş, çıkış ve transferleri kontrol edin."),
            ["customers"] = ("Müşteriler", "Satış ilişkilerini aktif müşteri havuzu üzerinden yönetin."),
            ["sales"] = ("Satış", "Stok kontrollü satış ve sevkiyat akışını yönetin."),
            ["users"] = ("Kullanıcılar", "Kullanıcı, rol ve erişim görünürlüğünü yönetin."),
            ["license-info"] = ("Lisans / Ağ Yönetimi", "Lisans durumu, cihaz sınırları ve yerel ağ bağlantılarını yönetin."),
            ["backup-settings"] = ("Ayarlar / Yedekleme", "Klasör tabanlı yedekleme ve geri yükleme akışını güvenli şekilde yönetin."),
            ["about"] = ("Yazılım Hakkında", "Platform bilgileri, iletişim ve marka detayları.")
        };
        // Computed once from the role at construction, so everything gated on it reflects the role
        // the window was opened with.
        _allowedModules = new HashSet<string>(
            AuthorizationCatalog.GetAllowedModules(currentUser.Rol),
            StringComparer.OrdinalIgnoreCase);

        // DispatcherTimer raises Tick on the UI thread, so UpdateClock can write to the text
        // blocks directly.
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();

        LoadShellImages();
        CurrentUserText.Text = _currentUser.AdSoyad;
        CurrentRoleText.Text = _currentUser.Rol.ToDisplayName();
        // Starts on Dark, which ApplyTheme finds at index 1, so the first toggle click moves to
        // the brown variant.
        ApplyTheme(ThemeVariant.Dark);
        // Fills the clock at once instead of leaving it blank until the first tick a second later.
        UpdateClock();
        ApplyAuthorization();
        // The status event can fire again later; HandleLicenseStatusChanged moves those updates
        // onto the UI thread.
        AppLicenseService.StatusChanged += HandleLicenseStatusChanged;
        // Not awaited, so the constructor continues and the badge updates once the refresh
        // completes.
        RefreshLicenseBadgeAsync();
        // Must follow ApplyAuthorization and the _allowedModules setup, because ShowView rejects
        // keys outside the allowed set.
        ShowView(GetDefaultViewKey());
    }

    private void Navigate_Click(object? sender, RoutedEventArgs e)
    {
        // Each nav button carries its module key in Tag; a button without a string Tag does
        // nothing.
        if (sender is Button { Tag: string viewKey })
        {
            ShowView(viewKey);
        }
    }

    private void ThemeToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        // Wraps around: from Amber at index 3, (3 + 1) % 4 = 0 returns to Light.
        _themeIndex = (_themeIndex + 1) % ThemeCycle.Length;
        ApplyTheme(ThemeCycle[_themeIndex]);
    }

    private void OpenCalculator_Click(object? sender, RoutedEventArgs e)
    {
        OpenExternal("calc.exe");
    }

    private async void OpenCalendar_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The field is set before the await below, so clicks arriving while the calendar
            // initializes take this branch and activate the existing instance.
            if (_calendarWindow is not null)
            {
                if (_calendarWindow.WindowState == WindowState.Minimized)
                {
                    _calendarWindow.WindowState = WindowState.Normal;
                }

                _calendarWindow.Activate();
                return;
            }

            _calendarWindow = new QuateVelCalendarWindow();
            _calendarWindow.Closed += (_, _) => _calendarWindow = null;
            await _calendarWindow.InitializeAsync();
            _calendarWindow.Show(this);
        }
        catch (Exception ex)
        {
            // Any failure while creating, initializing or showing the calendar is reported to the
            // user instead of escaping the async void handler.
            await DialogService.ShowMessageAsync(this, "QuateVel Takvim", "Takvim penceresi açılamadı: " + ex.Message);
        }
    }

    private async void OpenAccount_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new AccountSettingsWindow(_currentUser);
        var result = await dialog.ShowDialog<bool?>(this);
        // Labels change only when the dialog returns true and supplies an updated user; cancelling
        // keeps the current user.
        if (result == true && dialog.UpdatedUser is not null)
        {
            _currentUser = dialog.UpdatedUser;
            CurrentUserText.Text = _currentUser.AdSoyad;
            CurrentRoleText.Text = _currentUser.Rol.ToDisplayName();
        }
    }

    private async void SignOut_Click(object? sender, RoutedEventArgs e)
    {
        await ((App)Avalonia.Application.Current!).SignOutAsync(this);
    }

    private void ShowView(string key)
    {
        // Disallowed or unknown keys are ignored silently, so the current page stays as it is.
        if (!_allowedModules.Contains(key) || !_views.TryGetValue(key, out var view))
        {
            return;
        }

        ContentHost.Content = view;

        if (_pageMeta.TryGetValue(key, out var meta))
        {
            CurrentSectionText.Text = meta.Title;
            CurrentSectionHint.Text = meta.Hint;
        }

        UpdateNavigationStyles(key);
    }

    private void ApplyTheme(ThemeVariant variant)
    {
        Avalonia.Application.Current!.RequestedThemeVariant = variant;
        // A variant not in ThemeCycle returns -1 and leaves _themeIndex unchanged.
        var index = Array.IndexOf(ThemeCycle, variant);
        if (index >= 0)
        {
            _themeIndex = index;
        }

        // The label belongs to the next variant in the cycle. At Dark (index 1) it shows the brown
        // label, and index 2 is Brown.
        ThemeToggleText.Text = _themeIndex switch
        {
            0 => "Zümrüt Tema",
            1 => "Kahverengi Tema",
            2 => "Amber Tema",
            _ => "Açık Tema"
        };

        // The selected page is recovered from the content itself, so the highlight is refreshed
        // even though no key is stored.
        UpdateNavigationStyles(GetSelectedKey());
    }

    private void UpdateClock()
    {
        // The tr-TR culture gives Turkish month and weekday names in the date line.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm:ss", culture);
        DateText.Text = now.ToString("dd MMMM yyyy dddd", culture);
    }

    private void UpdateNavigationStyles(string? selectedKey)
    {
        foreach (var item in _buttons)
        {
            // Hidden buttons are skipped, so their selected-nav class is left as it was.
            if (!item.Value.IsVisible)
            {
                continue;
            }

            var isSelected = item.Key == selectedKey;
            item.Value.Classes.Set("selected-nav", isSelected);
        }
    }

    private void LoadShellImages()
    {
        // Each call receives several candidate asset file names. A null result leaves the top
        // image without a source, while a null sidebar result hides the whole card.
        var wordmarkPath = Branding.FindOptionalAsset(
            "quatevel-wordmark.png",
            "quatevel-logo.png",
            "quatevel-brand.png",
            "quatevel.png");
        if (wordmarkPath is not null)
        {
            TopBrandImage.Source = new Bitmap(wordmarkPath);
        }

        var elbedexAppsLogoPath = Branding.FindOptionalAsset(
            "elbedex-apps-logo.png",
            "elbedex-apps.png",
            "enisapps-logo.png",
            "enisapps.png",
            "elbedex-apps-brand.png");

        if (elbedexAppsLogoPath is not null)
        {
            SidebarBrandImage.Source = new Bitmap(elbedexAppsLogoPath);
        }
        else
        {
            SidebarBrandCard.IsVisible = false;
        }
    }

    private string? GetSelectedKey()
    {
        foreach (var item in _buttons)
        {
            // Matches by reference against the cached view instances; returns null when the host
            // shows something that isn't one of them.
            if (_views.TryGetValue(item.Key, out var view) && ReferenceEquals(ContentHost.Content, view))
            {
                return item.Key;
            }
        }

        return null;
    }

    private string GetDefaultViewKey()
    {
        // Takes the first allowed key in the button dictionary's enumeration order. The "about"
        // fallback still goes through ShowView's allowed check.
        return _buttons.Keys.FirstOrDefault(_allowedModules.Contains) ?? "about";
    }

    private void ApplyAuthorization()
    {
        foreach (var item in _buttons)
        {
            item.Value.IsVisible = _allowedModules.Contains(item.Key);
        }
    }

    private IBrush GetBrush(string resourceKey)
    {
        // Looks the brush up for the window's current theme variant and falls back to Transparent
        // when the key is missing or not a brush.
        return Avalonia.Application.Current!.TryGetResource(resourceKey, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : Brushes.Transparent;
    }

    private static void OpenExternal(string fileName, string? arguments = null)
    {
        try
        {
            // UseShellExecute lets the OS shell resolve a bare name such as calc.exe.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = true
            });
        }
        catch
        {
            // Best-effort shell integrations only.
        }
    }

    private async Task RefreshLicenseBadgeAsync()
    {
        var status = await AppLicenseService.RefreshAsync();
        UpdateLicenseBadge(status);
    }

    private void HandleLicenseStatusChanged(LicenseRuntimeInfo status)
    {
        // Post queues the update on the UI thread, because the status event may be raised from
        // another thread.
        Dispatcher.UIThread.Post(() => UpdateLicenseBadge(status));
    }

    private void UpdateLicenseBadge(LicenseRuntimeInfo status)
    {
        // The badge is shown only for demo licenses, and only when the demo text is not blank;
        // otherwise the text is cleared.
        var text = status.IsDemo ? AppLicenseService.GetDemoBadgeText() : string.Empty;
        DemoStatusBadge.IsVisible = !string.IsNullOrWhiteSpace(text);
        DemoStatusText.Text = text;
    }
}
