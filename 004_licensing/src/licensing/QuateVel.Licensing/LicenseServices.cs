/*
 * Decides where licensing state lives on disk and copies files over from an older per-user folder;
 * it also derives a short fingerprint of the local IPv4 subnet. Every path member goes through
 * GetStateDirectory, so each access recreates the folder and its logs subfolder and reruns the
 * migration. Per-license files are named with a 16-character hash prefix of the license key
 * instead of the key itself. The two network classes hold data for the LAN lease view and its
 * device registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace QuateVel.Licensing
{
    internal static class LicensePaths
    {
        /// <summary>
        /// Folder under local application data whose files are copied into the QUATEVEL folder.
        /// </summary>
        private static readonly string LegacyAppDirectoryName = string.Concat("Fide", "Takip");

        public static string GetStateDirectory()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var newDirectory = Path.Combine(appData, "QUATEVEL");
            var legacyDirectory = Path.Combine(appData, LegacyAppDirectoryName);
            // Migration runs before the new folder is created here, and it creates that folder
            // itself when a legacy folder exists.
            TryMigrateLegacyStateDirectory(legacyDirectory, newDirectory);
            Directory.CreateDirectory(newDirectory);
            Directory.CreateDirectory(Path.Combine(newDirectory, "logs"));
            return newDirectory;
        }

        public static string LicenseFilePath => Path.Combine(GetStateDirectory(), "license.json");
        public static string DemoStateFilePath => Path.Combine(GetStateDirectory(), "demo-state.json");

        public static string NetworkRegistryPath(string licenseKey)
        {
            return Path.Combine(GetStateDirectory(), "license-network-" + GetKeySuffix(licenseKey) + ".json");
        }

        public static string DeviceLeasePath(string licenseKey)
        {
            return Path.Combine(GetStateDirectory(), "license-lease-" + GetKeySuffix(licenseKey) + ".json");
        }

        public static string IntegrityManifestPath(string baseDirectory)
        {
            return Path.Combine(baseDirectory, "integrity-manifest.json");
        }

        public static string LicenseLogPath => Path.Combine(GetStateDirectory(), "logs", "license.log");

        /// <summary>
        /// Blank keys all share the "default" suffix, and other keys are trimmed first, so " K1 "
        /// and "K1" map to the same file.
        /// </summary>
        private static string GetKeySuffix(string licenseKey)
        {
            var input = string.IsNullOrWhiteSpace(licenseKey) ? "default" : licenseKey.Trim();
            return MachineIdentityService.ComputeSha256(input)[..16];
        }

        /// <summary>
        /// Copies, never moves, every file under the legacy folder and keeps relative subpaths,
        /// leaving the legacy folder in place. Any exception stops the remaining copies and is
        /// swallowed, so a caller never sees a migration failure.
        /// </summary>
        private static void TryMigrateLegacyStateDirectory(string legacyDirectory, string newDirectory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(legacyDirectory) ||
                    string.IsNullOrWhiteSpace(newDirectory) ||
                    !Directory.Exists(legacyDirectory))
                {
                    return;
                }

                Directory.CreateDirectory(newDirectory);

                foreach (var sourcePath in Directory.GetFiles(legacyDirectory, "*", SearchOption.AllDirectories))
                {
                    var relativePath = Path.GetRelativePath(legacyDirectory, sourcePath);
                    var destinationPath = Path.Combine(newDirectory, relativePath);
                    var destinationDirectory = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    // A legacy file whose destination already exists is not copied. Instead, the
                    // destination gets a timestamped backup beside it and keeps its current
                    // content.
                    if (File.Exists(destinationPath))
                    {
                        var backupPath = Path.Combine(
                            Path.GetDirectoryName(destinationPath)!,
                            $"{Path.GetFileNameWithoutExtension(destinationPath)}-existing-backup-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(destinationPath)}");
                        // With overwrite false, this throws when a backup with the same
                        // second-resolution name already exists, and the outer catch then ends the
                        // whole migration.
                        File.Copy(destinationPath, backupPath, overwrite: false);
                        continue;
                    }

                    File.Copy(sourcePath, destinationPath, overwrite: false);
                }
            }
            catch
            {
            }
        }
    }

    internal static class NetworkFingerprintService
    {
        /// <summary>
        /// Takes the first interface, in GetAllNetworkInterfaces order, that is up, is not loopback
        /// and has an IPv4 address.
        /// </summary>
        public static LanProfile GetCurrentProfile()
        {
            try
            {
                foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    var address = network.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address is null)
                    {
                        continue;
                    }

                    var ip = address.Address.GetAddressBytes();
                    var mask = address.IPv4Mask.GetAddressBytes();
                    var networkAddress = string.Join(".", ip.Select((b, i) => b & mask[i]));
                    return new LanProfile
                    {
                        IsAvailable = true,
                        IpAddress = address.Address.ToString(),
                        ComputerName = Environment.MachineName,
                        NetworkFingerprint = MachineIdentityService.ComputeSha256($"{networkAddress}/{address.PrefixLength}")[..16]
                    };
                }
            }
            catch
            {
            }

            // Reached when no interface qualifies or enumeration throws; only ComputerName is set.
            return new LanProfile { ComputerName = Environment.MachineName };
        }
    }

    /// <summary>
    /// String members other than StatusText have no default and can be null; Devices starts empty.
    /// </summary>
    public sealed class LicenseNetworkOverview
    {
        public bool IsEnabled { get; init; }
        public bool IsAdminMachine { get; init; }
        public string AdminMachineId { get; init; }
        public string AdminComputerName { get; init; }
        public string NetworkFingerprint { get; init; }
        public string LocalIpAddress { get; init; }
        public int ActiveDeviceCount { get; init; }
        public string StatusText { get; init; } = string.Empty;
        public IReadOnlyList<LicenseDeviceRecord> Devices { get; init; } = [];
    }

    /// <summary>
    /// Settable properties make it readable and writable through System.Text.Json, and Devices
    /// starts as an empty list rather than null.
    /// </summary>
    internal sealed class LicenseNetworkRegistry
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string CompanyName { get; set; }
        public string AdminMachineId { get; set; } = string.Empty;
        public string AdminComputerName { get; set; } = string.Empty;
        public string NetworkFingerprint { get; set; } = string.Empty;
        public string AdminIpAddress { get; set; }
        public int MaxMachines { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public List<LicenseDeviceRecord> Devices { get; set; } = [];
    }
}
