/*
 * Keeps one process-wide license state in a static field and builds it in two stages: a
 * LicenseManager evaluation or import, then a LicenseNetworkCoordinator pass that returns the
 * final LicenseRuntimeInfo. Each refresh or import replaces the stored state and then raises
 * StatusChanged, so subscribers reading Current see the new value. The launch gate, the feature
 * gate and the picker import refresh or import first, then show a Turkish message dialog when
 * access is denied. The network overview and device removal use the last stored state and do not
 * refresh it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using QuateVel.Licensing;

namespace QuateVel.App.Services
{
    public static class AppLicenseService
    {
        private static readonly LicenseManager Manager = new LicenseManager();
        private static readonly LicenseNetworkCoordinator NetworkCoordinator = new LicenseNetworkCoordinator();
        /// <summary>
        /// Starts as Blocked with CanLaunch false, so any check made before the first refresh
        /// denies launch.
        /// </summary>
        private static LicenseRuntimeInfo _current = new()
        {
            Mode = LicenseMode.Blocked,
            CanLaunch = false,
            StatusText = "Lisans durumu henüz yüklenmedi."
        };

        public static event Action<LicenseRuntimeInfo>? StatusChanged;

        public static LicenseRuntimeInfo Current => _current;

        /// <summary>
        /// Treats a zero or negative MaxUsers as unset and falls back to 8; for example, MaxUsers 0
        /// gives 8 and MaxUsers 3 gives 3.
        /// </summary>
        public static int GetEffectiveMaxUserCount()
        {
            return _current.MaxUsers <= 0 ? 8 : _current.MaxUsers;
        }

        /// <summary>
        /// The local evaluation runs on every call; force reaches only the network stage as
        /// forceRefresh. _current is assigned before the event fires, so handlers that read Current
        /// get the same object they receive.
        /// </summary>
        public static async Task<LicenseRuntimeInfo> RefreshAsync(bool force = false)
        {
            var evaluated = await Manager.EvaluateAsync();
            _current = await NetworkCoordinator.EvaluateAsync(evaluated, forceRefresh: force);
            StatusChanged?.Invoke(_current);
            return _current;
        }

        public static async Task<LicenseRuntimeInfo> ImportAsync(string sourcePath)
        {
            var imported = await Manager.ImportLicenseAsync(sourcePath);
            // Unlike RefreshAsync's default, an import always passes forceRefresh true to the
            // network stage.
            _current = await NetworkCoordinator.EvaluateAsync(imported, forceRefresh: true);
            StatusChanged?.Invoke(_current);
            return _current;
        }

        /// <summary>
        /// Reads the stored state as it is, so call RefreshAsync first if a current overview is
        /// needed.
        /// </summary>
        public static async Task<LicenseNetworkOverview> GetNetworkOverviewAsync()
        {
            return await NetworkCoordinator.GetOverviewAsync(_current);
        }

        public static async Task<(bool Success, string Message)> RemoveDeviceAsync(string machineId)
        {
            return await NetworkCoordinator.RemoveDeviceAsync(_current, machineId);
        }

        public static async Task<bool> EnsureCanLaunchAsync(Window? owner = null)
        {
            // The launch gate always forces a network refresh; without an owner window the denial
            // is silent and the caller only gets false.
            var runtimeInfo = await RefreshAsync(force: true);
            if (runtimeInfo.CanLaunch)
            {
                return true;
            }

            if (owner is not null)
            {
                await DialogService.ShowMessageAsync(owner, "Lisans", runtimeInfo.StatusText);
            }

            return false;
        }

        public static async Task<bool> EnsureFeatureAsync(Control ownerControl, LicenseFeature feature)
        {
            // The feature gate uses a non-forced refresh, unlike the launch gate.
            var runtimeInfo = await RefreshAsync();

            if (!runtimeInfo.CanLaunch)
            {
                await ShowFriendlyMessageAsync(ownerControl, runtimeInfo.StatusText);
                return false;
            }

            // Only record creation is limited by the demo quota; with IsDemo true and
            // RemainingRecordCount 0 the call shows the limit message and returns false, while a
            // non-demo license ignores the count.
            if (feature == LicenseFeature.KayitOlusturma &&
                runtimeInfo.IsDemo &&
                runtimeInfo.RemainingRecordCount <= 0)
            {
                await ShowFriendlyMessageAsync(ownerControl, "Demo modunda en fazla 100 kayıt oluşturabilirsiniz. Devam etmek için lisans girmeniz gerekir.");
                return false;
            }

            return true;
        }

        public static string GetDemoBadgeText()
        {
            // Returns an empty string outside demo mode, which callers can treat as no badge.
            if (!_current.IsDemo)
            {
                return string.Empty;
            }

            // Formats with the tr-TR culture whatever the current UI culture is.
            return string.Format(
                CultureInfo.GetCultureInfo("tr-TR"),
                "Demo Modu — kalan gün: {0} | Kalan demo kayıt hakkı: {1}",
                _current.DemoDaysRemaining,
                _current.RemainingRecordCount);
        }

        public static async Task<bool> ImportFromPickerAsync(Control ownerControl)
        {
            var topLevel = TopLevel.GetTopLevel(ownerControl);
            // Without a top-level or a storage provider this returns false without showing any
            // message.
            if (topLevel?.StorageProvider is null)
            {
                return false;
            }

            var storageProvider = topLevel.StorageProvider;
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Lisans dosyasını seç",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Lisans Dosyası")
                    {
                        Patterns = ["*.json", "*.dat"]
                    }
                ]
            });

            // Cancelling the picker yields an empty list, which returns false silently.
            var file = files.Count > 0 ? files[0] : null;
            if (file is null)
            {
                return false;
            }

            // TryGetLocalPath can return null when the picked item has no local file path; the
            // existence check also rejects paths that cannot be found.
            var sourcePath = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                await ShowFriendlyMessageAsync(ownerControl, "Seçilen lisans dosyasına erişilemedi.");
                return false;
            }

            var imported = await ImportAsync(sourcePath);
            if (!imported.CanLaunch)
            {
                await ShowFriendlyMessageAsync(ownerControl, imported.StatusText);
                return false;
            }

            return true;
        }

        private static async Task ShowFriendlyMessageAsync(Control ownerControl, string message)
        {
            // Falls back to the ownerless dialog overload when the control is not hosted in a
            // Window.
            if (TopLevel.GetTopLevel(ownerControl) is not Window window)
            {
                await DialogService.ShowMessageAsync("Lisans", message);
                return;
            }

            await DialogService.ShowMessageAsync(window, "Lisans", message);
        }
    }
}
