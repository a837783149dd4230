/*
 * Shows the current license and networked-device state in read-only fields and a device grid.
 * LoadAsync refreshes the license status, then fetches the network overview and the user list, and
 * copies values into the controls. It runs when the view is attached to the visual tree, on
 * Refresh, after a license import, and after a device is removed. The remove button reads the grid
 * selection, and the grid rows are built by LoadAsync.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Licensing;

namespace QuateVel.App.Modules;

public partial class LicenseInfoModuleView : UserControl
{
    /// <summary>
    /// Created per view instance and used only to count active users against the license limit.
    /// </summary>
    private readonly UserManagementService _userManagementService = new();

    public LicenseInfoModuleView()
    {
        InitializeComponent();
        // Loading waits until the control is in the visual tree, so the data is fetched again each
        // time the view is re-attached.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");

        // The three calls run one after another, and no control is touched until all three have
        // returned.
        var status = await AppLicenseService.RefreshAsync(true);
        var overview = await AppLicenseService.GetNetworkOverviewAsync();
        var users = await _userManagementService.GetUsersAsync();

        CustomerNameTextBox.Text = status.CustomerName ?? "-";
        CompanyNameTextBox.Text = status.CompanyName ?? "-";
        EditionTextBox.Text = status.Edition;
        // A limit of zero or less is shown as "-" instead of a number.
        MaxUsersTextBox.Text = status.MaxUsers > 0 ? status.MaxUsers.ToString(culture) : "-";
        MaxMachinesTextBox.Text = status.MaxMachines > 0 ? status.MaxMachines.ToString(culture) : "-";
        ExpireDateTextBox.Text = status.ExpireDate?.ToString("dd.MM.yyyy", culture) ?? "-";
        StatusTextBox.Text = status.StatusText;
        MachineIdTextBox.Text = status.MachineId;
        NetworkRoleTextBlock.Text = status.IsNetworkAdmin
            ? "Yönetici Bilgisayar"
            : status.IsGraceMode
                ? "İstemci (Önbellek)"
                : "İstemci";
        // Math.Max keeps the shown limit at least 1: with 3 active devices and MaxMachines 0, the
        // text reads "3/1".
        ActiveDeviceCountTextBlock.Text = $"{overview.ActiveDeviceCount}/{Math.Max(status.MaxMachines, 1)}";
        // Only users whose AktifMi equals exactly 1 count as active.
        ActiveUserCountTextBlock.Text = $"{users.Count(user => user.AktifMi == 1)}/{Math.Max(status.MaxUsers, 1)}";
        AdminComputerTextBlock.Text = overview.AdminComputerName ?? "-";
        InfoTextBlock.Text = status.IsDemo
            ? $"Demo Modu aktif. Kalan gün: {status.DemoDaysRemaining} | Kalan demo kayıt hakkı: {status.RemainingRecordCount}"
            : overview.StatusText;

        DevicesGrid.ItemsSource = overview.Devices.Select(device =>
        {
            // Long IDs are cut for display. A 20-character ID becomes its first 16 characters plus
            // "...", while the full ID stays in MachineId for removal.
            var shortMachineId = device.MachineId.Length > 16 ? device.MachineId[..16] + "..." : device.MachineId;
            return new DeviceRowViewModel
            {
                MachineId = device.MachineId,
                ComputerName = device.ComputerName,
                ShortMachineId = shortMachineId,
                RoleText = device.IsAdmin ? "Yönetici" : "İstemci",
                IpAddress = device.IpAddress ?? "-",
                LastSeenText = device.LastSeenUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", culture),
                StatusText = device.IsAdmin ? "Ana Cihaz" : "Bağlı"
            };
        }).ToList();

        // Only the network admin sees the remove button. Its enabled state is recomputed because
        // ItemsSource was just replaced.
        RemoveDeviceButton.IsVisible = status.IsNetworkAdmin;
        UpdateRemoveButtonState();
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        var imported = await AppLicenseService.ImportFromPickerAsync(this);
        if (imported)
        {
            await DialogService.ShowMessageAsync(VisualRoot as Window, "Bilgi", "Lisans dosyası yüklendi.");
            await LoadAsync();
        }
    }

    private void DevicesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateRemoveButtonState();
    }

    private async void RemoveDevice_Click(object? sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not DeviceRowViewModel selectedDevice)
        {
            return;
        }

        var result = await AppLicenseService.RemoveDeviceAsync(selectedDevice.MachineId);
        // The result message is shown whether the removal succeeds or fails, but the grid reloads
        // only on success.
        await DialogService.ShowMessageAsync(VisualRoot as Window, result.Success ? "Bilgi" : "Uyarı", result.Message);
        if (result.Success)
        {
            await LoadAsync();
        }
    }

    private void UpdateRemoveButtonState()
    {
        // The admin row cannot be removed. This depends on RoleText matching the exact string
        // LoadAsync assigns to admin devices.
        RemoveDeviceButton.IsEnabled = DevicesGrid.SelectedItem is DeviceRowViewModel selected && selected.RoleText != "Yönetici";
    }

    /// <summary>
    /// One grid row. Its properties are init-only, so a reload builds new rows instead of changing
    /// existing ones.
    /// </summary>
    private sealed class DeviceRowViewModel
    {
        public string MachineId { get; init; } = string.Empty;
        public string ComputerName { get; init; } = string.Empty;
        public string ShortMachineId { get; init; } = string.Empty;
        public string RoleText { get; init; } = string.Empty;
        public string IpAddress { get; init; } = string.Empty;
        public string LastSeenText { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
    }
}
