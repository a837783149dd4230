/*
 * Serializes a license document into one of three JSON field sets, describes the outcome of a
 * license check, and derives a per-machine identifier. The enhanced and current shapes share
 * ResolveMaxMachines and GetAllowedMachineIds, so both report the same machine limit and the same
 * normalized ID list. The legacy shape carries neither. MachineIdentityService hashes the registry
 * machine GUID, or a name-and-OS fallback, into an uppercase hex string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace QuateVel.Licensing
{
    public static class LicensePayloadSerializer
    {
        /// <summary>
        /// Widest shape: it adds issued_at and enable_lan_lease, and writes the resolved limit
        /// twice, under max_devices and max_machines, so a reader using either name gets the same
        /// value. Dates are converted to UTC round-trip strings, and a null date stays null.
        /// </summary>
        public static string BuildEnhancedPayload(LicenseDocument document)
        {
            var maxMachines = ResolveMaxMachines(document);
            var payload = new
            {
                license_key = document.LicenseKey,
                customer_name = document.CustomerName,
                company_name = document.CompanyName,
                machine_id = document.MachineId,
                allowed_machine_ids = GetAllowedMachineIds(document),
                expire_date = document.ExpireDate?.ToUniversalTime().ToString("O"),
                issued_at = document.IssuedAt?.ToUniversalTime().ToString("O"),
                max_users = document.MaxUsers,
                max_devices = maxMachines,
                max_machines = maxMachines,
                edition = document.Edition,
                enable_lan_lease = document.EnableLanLease
            };

            return JsonSerializer.Serialize(payload, LicenseJson.Options);
        }

        /// <summary>
        /// Same fields as the enhanced shape, minus issued_at, max_devices and enable_lan_lease.
        /// </summary>
        public static string BuildCurrentPayload(LicenseDocument document)
        {
            var payload = new
            {
                license_key = document.LicenseKey,
                customer_name = document.CustomerName,
                company_name = document.CompanyName,
                machine_id = document.MachineId,
                allowed_machine_ids = GetAllowedMachineIds(document),
                expire_date = document.ExpireDate?.ToUniversalTime().ToString("O"),
                max_users = document.MaxUsers,
                max_machines = ResolveMaxMachines(document),
                edition = document.Edition
            };

            return JsonSerializer.Serialize(payload, LicenseJson.Options);
        }

        /// <summary>
        /// Oldest shape: only the single machine_id, with no allowed-ID list and no machine limit.
        /// </summary>
        public static string BuildLegacyPayload(LicenseDocument document)
        {
            var payload = new
            {
                license_key = document.LicenseKey,
                customer_name = document.CustomerName,
                company_name = document.CompanyName,
                machine_id = document.MachineId,
                expire_date = document.ExpireDate?.ToUniversalTime().ToString("O"),
                max_users = document.MaxUsers,
                edition = document.Edition
            };

            return JsonSerializer.Serialize(payload, LicenseJson.Options);
        }

        /// <summary>
        /// Returns the first positive value in the order MaxMachines, then MaxDevices, then 4. For
        /// example, MaxMachines 0 with MaxDevices 3 gives 3, and both zero or negative gives 4.
        /// </summary>
        public static int ResolveMaxMachines(LicenseDocument document)
        {
            if (document.MaxMachines > 0)
            {
                return document.MaxMachines;
            }

            if (document.MaxDevices > 0)
            {
                return document.MaxDevices;
            }

            return 4;
        }

        /// <summary>
        /// Puts the trimmed primary MachineId first, then the trimmed non-blank AllowedMachineIds.
        /// It then drops case-insensitive duplicates, keeping the first one seen, and sorts
        /// case-insensitively so the result does not depend on input order. For example, MachineId
        /// " abc " with ["ABC", "x", " "] gives ["abc", "x"].
        /// </summary>
        private static string[] GetAllowedMachineIds(LicenseDocument document)
        {
            var ids = new List<string>();
            if (!string.IsNullOrWhiteSpace(document.MachineId))
            {
                ids.Add(document.MachineId.Trim());
            }

            if (document.AllowedMachineIds is not null)
            {
                ids.AddRange(document.AllowedMachineIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()));
            }

            return ids
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Immutable result of a license check. IsLicensed and IsDemo are computed from Mode rather
    /// than stored, IntegrityPassed starts as true, and Edition starts as "Standard" unless set.
    /// </summary>
    public sealed record LicenseRuntimeInfo
    {
        public LicenseMode Mode { get; init; }
        public bool CanLaunch { get; init; }
        public bool IsLicensed => Mode == LicenseMode.Licensed;
        public bool IsDemo => Mode == LicenseMode.Demo;
        public bool IntegrityPassed { get; init; } = true;
        public string StatusText { get; init; } = string.Empty;
        public string MachineId { get; init; } = string.Empty;
        public string LicenseKey { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string CompanyName { get; init; } = string.Empty;
        public DateTime? ExpireDate { get; init; }
        public int MaxUsers { get; init; }
        public int MaxMachines { get; init; }
        public string Edition { get; init; } = "Standard";
        public bool EnableLanLease { get; init; }
        public bool IsNetworkAdmin { get; init; }
        public bool IsGraceMode { get; init; }
        public string AdminMachineId { get; init; } = string.Empty;
        public string AdminComputerName { get; init; } = string.Empty;
        public string AdminEndpoint { get; init; } = string.Empty;
        public string NetworkFingerprint { get; init; } = string.Empty;
        public int ActiveDeviceCount { get; init; }
        public int DemoDaysRemaining { get; init; }
        public int RemainingRecordCount { get; init; }
        public int TotalRecordCount { get; init; }
        public string LicenseFilePath { get; init; } = string.Empty;
    }

    public static class MachineIdentityService
    {
        public static string GetMachineId()
        {
            // When no GUID can be read, falls back to the machine name, OS version string and a
            // fixed tag, so the ID stays stable only while those values do.
            return ComputeSha256(GetMachineGuid() ?? $"{Environment.MachineName}|{Environment.OSVersion.VersionString}|QUATEVEL");
        }

        private static string? GetMachineGuid()
        {
            try
            {
                // Registry.GetValue returns null when the key or value is absent, and any
                // exception, such as denied access, also becomes null, so the caller uses the
                // fallback.
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        internal static string ComputeSha256(string input)
        {
            // Returns a 64-character uppercase hex SHA-256 of the UTF-8 bytes; the path and
            // fingerprint code takes 16-character prefixes of it.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
