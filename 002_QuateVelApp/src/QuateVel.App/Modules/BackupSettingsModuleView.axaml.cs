/*
 * Avalonia user control that lets a user with the Yonetici role view and change backup settings,
 * run a manual backup and restore a chosen backup file, all through one BackupService instance.
 * Each action calls the service, then runs LoadAsync to reload every field and list from stored
 * data, then shows a result dialog. Loading happens each time the control joins the visual tree.
 * The base folder path is shared state: it is set from the folder picker and then saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using QuateVel.App.Services;
using QuateVel.Core.Security;

namespace QuateVel.App.Modules;

public partial class BackupSettingsModuleView : UserControl
{
    /// <summary>
    /// Role is checked only in LoadAsync; the click handlers do not check it themselves.
    /// </summary>
    private readonly AuthenticatedUser _currentUser;
    private readonly BackupService _backupService = new();
    /// <summary>
    /// Holds the base folder, not the displayed path with QUATEVEL_Backups appended. LoadAsync
    /// resets it from stored settings, so a refresh before saving discards a newly picked folder.
    /// </summary>
    private string? _selectedBaseFolderPath;

    /// <summary>
    /// Supplies a placeholder user with id 0 and the Yonetici role, so LoadAsync does not hide the
    /// control.
    /// </summary>
    public BackupSettingsModuleView()
        : this(new AuthenticatedUser(0, string.Empty, string.Empty, UserRole.Yonetici, null))
    {
    }

    public BackupSettingsModuleView(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        // Fires on every attach to the visual tree, so detaching and reattaching reloads all data.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Any other role hides the whole control and returns before any service call, leaving the
        // fields and lists unfilled.
        if (_currentUser.Rol != UserRole.Yonetici)
        {
            IsVisible = false;
            return;
        }

        var settings = await _backupService.GetSettingsAsync();
        _selectedBaseFolderPath = settings.KlasorYolu;
        // Shows the resolved backup folder, while the stored base path KlasorYolu goes into the
        // field above.
        BackupFolderTextBox.Text = settings.YedekKlasoruYolu ?? "-";
        // Converted to local time and formatted with the tr-TR culture as day.month.four-digit
        // year and 24-hour time; a missing value shows "-".
        LastSuccessfulBackupTextBox.Text = settings.SonBasariliYedeklemeTarihi?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.GetCultureInfo("tr-TR")) ?? "-";
        LastBackupFileTextBox.Text = settings.SonYedekDosyasi ?? "-";
        BackupStatusTextBox.Text = settings.SonDurum;
        AutoBackupCheckBox.IsChecked = settings.OtomatikYedeklemeAktifMi;
        BackupOnStartupCheckBox.IsChecked = settings.AcilistaYedekAl;
        BackupOnExitCheckBox.IsChecked = settings.KapanistaYedekAl;
        MaxBackupCountNumeric.Value = settings.MaksimumYedekSayisi;
        // New lists are assigned on each load, which drops any selection, so the call at the end
        // disables the restore button again.
        BackupsListBox.ItemsSource = (await _backupService.GetBackupFilesAsync())
            .Select(item => new BackupFileItemViewModel(item))
            .ToList();
        // Asks the service for 12 log entries.
        LogsListBox.ItemsSource = (await _backupService.GetRecentLogsAsync(12))
            .Select(item => new BackupLogItemViewModel(item))
            .ToList();
        UpdateRestoreButtonState();
    }

    private async void SelectFolder_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
            return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Yedekleme klasörü seçin",
            AllowMultiple = false
        });

        // Only the first picked folder is used; a folder with no local path leaves the field and
        // display unchanged.
        var folderPath = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        _selectedBaseFolderPath = folderPath;
        // Shows where backups will go: a QUATEVEL_Backups subfolder under the chosen base.
        BackupFolderTextBox.Text = Path.Combine(folderPath, "QUATEVEL_Backups");
    }

    private async void SaveSettings_Click(object? sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox counts as false. An empty count field falls back to 20, and
        // the cast drops any fraction.
        await _backupService.SaveSettingsAsync(
            _selectedBaseFolderPath,
            AutoBackupCheckBox.IsChecked == true,
            BackupOnStartupCheckBox.IsChecked == true,
            BackupOnExitCheckBox.IsChecked == true,
            (int)(MaxBackupCountNumeric.Value ?? 20));

        // Reloads before the message so the screen already shows the stored values.
        await LoadAsync();
        await ShowMessageAsync("Bilgi", "Yedekleme ayarları kaydedildi.");
    }

    private async void ManualBackup_Click(object? sender, RoutedEventArgs e)
    {
        // The result's Success flag picks the dialog title; the service's message is shown
        // unchanged.
        var result = await _backupService.CreateManualBackupAsync(_currentUser);
        await LoadAsync();
        await ShowMessageAsync(result.Success ? "Bilgi" : "Uyarı", result.Message);
    }

    private void BackupsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateRestoreButtonState();
    }

    private async void RefreshBackups_Click(object? sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void RestoreBackup_Click(object? sender, RoutedEventArgs e)
    {
        if (BackupsListBox.SelectedItem is not BackupFileItemViewModel selected)
            return;

        // When the top level is a Window, it owns the confirmation dialog; otherwise the ownerless
        // overload is used.
        var confirmWindow = TopLevel.GetTopLevel(this) as Window;

        var confirmed = confirmWindow is null
            ? await DialogService.ShowConfirmationAsync(
                "Onay",
                "Bu işlem mevcut verileri seçilen yedekle değiştirecek. Devam etmek istiyor musunuz?")
            : await DialogService.ShowConfirmationAsync(
                confirmWindow,
                "Onay",
                "Bu işlem mevcut verileri seçilen yedekle değiştirecek. Devam etmek istiyor musunuz?");

        if (!confirmed)
            return;

        // Restores from the file path carried by the selected row's view model.
        var result = await _backupService.RestoreBackupAsync(selected.DosyaYolu, _currentUser);
        await LoadAsync();
        await ShowMessageAsync(result.Success ? "Bilgi" : "Uyarı", result.Message);
    }

    private void UpdateRestoreButtonState()
    {
        // Restore is enabled only while a backup file row is selected.
        RestoreButton.IsEnabled = BackupsListBox.SelectedItem is BackupFileItemViewModel;
    }

    /// <summary>
    /// Same owner-window fallback as the restore confirmation.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
            await DialogService.ShowMessageAsync(window, title, message);
        else
            await DialogService.ShowMessageAsync(title, message);
    }

    /// <summary>
    /// Copies the display fields of a service item into read-only properties for list binding.
    /// </summary>
    public sealed class BackupFileItemViewModel
    {
        public BackupFileItemViewModel(BackupFileItem item)
        {
            DosyaAdi = item.DosyaAdi;
            DosyaYolu = item.DosyaYolu;
            OlusturmaGorunumu = item.OlusturmaGorunumu;
            BoyutGorunumu = item.BoyutGorunumu;
        }

        public string DosyaAdi { get; }
        public string DosyaYolu { get; }
        public string OlusturmaGorunumu { get; }
        public string BoyutGorunumu { get; }
    }

    public sealed class BackupLogItemViewModel
    {
        public BackupLogItemViewModel(BackupLogItem item)
        {
            IslemTuru = item.IslemTuru;
            Durum = item.Durum;
            // A log entry without a file name shows "-".
            DosyaAdi = item.DosyaAdi ?? "-";
            IslemTarihiGorunumu = item.IslemTarihiGorunumu;
        }

        public string IslemTuru { get; }
        public string Durum { get; }
        public string DosyaAdi { get; }
        public string IslemTarihiGorunumu { get; }
    }
}
