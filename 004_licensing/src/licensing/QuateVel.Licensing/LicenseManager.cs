/*
 * Decides whether the application may launch, and in which mode. EvaluateAsync checks file
 * integrity first, then the license file. It falls back to the demo trial when there is no license
 * or the license fails validation. License validation works out the user and machine limits, then
 * rejects, in order: a bad signature, too many listed machines, an unlisted machine, a mismatched
 * single machine id, and a past expiry. The demo path verifies the signed state, guards against a
 * clock moved backwards, saves the new LastSeenUtc, and then derives the days and records left.
 */
using QuateVel.Data;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuateVel.Licensing;

public sealed class LicenseManager
{
    /// <summary>
    /// Trial length in calendar days, counted from the UTC date of the first run.
    /// </summary>
    public const int DemoDays = 14;
    /// <summary>
    /// Record budget across every table DemoRecordCounter counts.
    /// </summary>
    public const int DemoRecordLimit = 100;
    public const int DefaultLicensedUserLimit = 8;
    public const int DefaultLicensedMachineLimit = 4;
    private readonly DemoStateStore _demoStateStore = new();
    private readonly DemoRecordCounter _recordCounter = new();
    private readonly IntegrityVerifier _integrityVerifier = new();

    public async Task<LicenseRuntimeInfo> EvaluateAsync(string? baseDirectory = null)
    {
        // Defaults to the application's own folder, where the integrity manifest is looked for.
        string root = baseDirectory ?? AppContext.BaseDirectory;
        string machineId = MachineIdentityService.GetMachineId();

        bool integrityPassed = await _integrityVerifier.VerifyAsync(root);
        // An integrity failure blocks launch before any license or demo check, even when the
        // license is valid.
        if (!integrityPassed)
        {
            return new LicenseRuntimeInfo
            {
                Mode = LicenseMode.IntegrityWarning,
                CanLaunch = false,
                IntegrityPassed = false,
                StatusText = "Uygulama dosyaları değiştirilmiş olabilir. Lütfen resmi kurulum paketiyle tekrar kurun.",
                MachineId = machineId
            };
        }

        LicenseDocument? license = await LoadLicenseAsync();
        if (license is not null)
        {
            LicenseRuntimeInfo licensedStatus = ValidateLicense(license, machineId);
            // A rejected or expired license is only logged, and the result then comes from the
            // demo check. An expired license can therefore still run while the trial lasts.
            if (licensedStatus.CanLaunch)
                return licensedStatus;

            LicenseLogger.Write("Lisans geçersiz bulundu, demo kontrolüne geçiliyor.");
        }

        return await BuildDemoStatusAsync(machineId);
    }

    public async Task<LicenseRuntimeInfo> ImportLicenseAsync(string sourcePath, string? baseDirectory = null)
    {
        // A blank or missing source path leaves the current license as it is and just
        // re-evaluates.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return await EvaluateAsync(baseDirectory);

        // The copy overwrites any existing license file before validation, so from now on the
        // imported file is the one evaluated, valid or not.
        File.Copy(sourcePath, LicensePaths.LicenseFilePath, overwrite: true);
        return await EvaluateAsync(baseDirectory);
    }

    private async Task<LicenseDocument?> LoadLicenseAsync()
    {
        if (!File.Exists(LicensePaths.LicenseFilePath))
            return null;

        try
        {
            await using FileStream stream = File.OpenRead(LicensePaths.LicenseFilePath);
            // A file holding JSON null yields null, which is treated like having no license.
            return await JsonSerializer.DeserializeAsync<LicenseDocument>(stream, LicenseJson.Options);
        }
        catch (Exception ex)
        {
            LicenseLogger.Write($"Lisans dosyası okunamadı: {ex.Message}");
            return null;
        }
    }

    private LicenseRuntimeInfo ValidateLicense(LicenseDocument document, string machineId)
    {
        // A non-positive MaxUsers falls back to the default; for example, 0 gives 8.
        int maxUsers = document.MaxUsers > 0 ? document.MaxUsers : DefaultLicensedUserLimit;
        List<string> allowedMachineIds = GetExplicitAllowedMachineIds(document);
        // The single MachineId binding is enforced only when LAN leasing is off; with
        // EnableLanLease true it is ignored.
        string? legacyMachineId = !document.EnableLanLease && !string.IsNullOrWhiteSpace(document.MachineId)
            ? document.MachineId!.Trim()
            : null;
        int declaredMaxMachines = LicensePayloadSerializer.ResolveMaxMachines(document);
        // A positive resolved value wins, then the count of distinct listed ids, then 4. For
        // example, no declared limit and three listed ids gives 3, so the over-limit check below
        // passes.
        int maxMachines = declaredMaxMachines > 0
            ? declaredMaxMachines
            : allowedMachineIds.Count > 0
                ? allowedMachineIds.Count
                : DefaultLicensedMachineLimit;

        if (!LicenseCryptoService.VerifyLicenseSignature(document))
        {
            return BuildInvalidStatus(
                machineId,
                document,
                maxUsers,
                maxMachines,
                "Lisans dosyası doğrulanamadı. Lütfen geçerli lisans dosyasını yükleyin.");
        }

        // This can only happen when a positive declared limit is below the listed count, such as a
        // limit of 2 with 3 ids.
        if (allowedMachineIds.Count > maxMachines)
        {
            return BuildInvalidStatus(
                machineId,
                document,
                maxUsers,
                maxMachines,
                $"Lisans dosyası tanımlı makine sınırını aşıyor. Lütfen lisans dosyasını yeniden oluşturun.");
        }

        // An empty list means no per-machine restriction. Otherwise the current id must appear in
        // the list, compared ignoring case.
        if (allowedMachineIds.Count > 0 && !allowedMachineIds.Contains(machineId, StringComparer.OrdinalIgnoreCase))
        {
            return BuildInvalidStatus(
                machineId,
                document,
                maxUsers,
                maxMachines,
                $"Bu lisans bu bilgisayar için tanımlı değil. Lisans en fazla {maxMachines} kayıtlı bilgisayarda kullanılabilir.");
        }

        if (!string.IsNullOrWhiteSpace(legacyMachineId) &&
            !string.Equals(legacyMachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            return BuildInvalidStatus(
                machineId,
                document,
                maxUsers,
                maxMachines,
                "Bu lisans farklı bir bilgisayara tanımlı. Lütfen doğru lisans dosyasını yükleyin.");
        }

        // Only dates are compared, against local today, so a license expiring today still runs for
        // the whole day.
        if (document.ExpireDate.HasValue && document.ExpireDate.Value.Date < DateTime.Today)
        {
            return BuildInvalidStatus(
                machineId,
                document,
                maxUsers,
                maxMachines,
                "Lisans süresi dolmuş. Lütfen yeni lisans dosyasını yükleyin.",
                LicenseMode.Expired);
        }

        // int.MaxValue remaining records means licensed mode has no record cap; Edition defaults
        // to Standard.
        return new LicenseRuntimeInfo
        {
            Mode = LicenseMode.Licensed,
            CanLaunch = true,
            StatusText = "Lisans etkin.",
            MachineId = machineId,
            LicenseKey = document.LicenseKey,
            CompanyName = document.CompanyName,
            CustomerName = document.CustomerName,
            ExpireDate = document.ExpireDate,
            MaxUsers = maxUsers,
            MaxMachines = maxMachines,
            Edition = document.Edition ?? "Standard",
            EnableLanLease = document.EnableLanLease,
            LicenseFilePath = LicensePaths.LicenseFilePath,
            RemainingRecordCount = int.MaxValue
        };
    }

    private static List<string> GetExplicitAllowedMachineIds(LicenseDocument document)
    {
        // Drops blank entries, trims the rest and removes duplicates ignoring case, so " AB " and
        // "ab" count once toward the machine limit.
        return (document.AllowedMachineIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static LicenseRuntimeInfo BuildInvalidStatus(
        string machineId,
        LicenseDocument document,
        int maxUsers,
        int maxMachines,
        string statusText,
        LicenseMode mode = LicenseMode.Invalid)
    {
        // Carries the same license details and computed limits as the licensed result, but blocks
        // launch and uses the given mode, which is Invalid unless stated.
        return new LicenseRuntimeInfo
        {
            Mode = mode,
            CanLaunch = false,
            StatusText = statusText,
            MachineId = machineId,
            LicenseKey = document.LicenseKey,
            CompanyName = document.CompanyName,
            CustomerName = document.CustomerName,
            ExpireDate = document.ExpireDate,
            MaxUsers = maxUsers,
            MaxMachines = maxMachines,
            Edition = document.Edition ?? "Standard",
            EnableLanLease = document.EnableLanLease,
            LicenseFilePath = LicensePaths.LicenseFilePath
        };
    }

    private async Task<LicenseRuntimeInfo> BuildDemoStatusAsync(string machineId)
    {
        // If no state can be read, a fresh one is created and signed for this machine, so a first
        // run passes the checks below.
        DemoState state = await _demoStateStore.LoadOrCreateAsync(machineId);
        // Rejects a state whose signature does not match its fields, or which was created for
        // another machine id.
        if (!LicenseCryptoService.VerifyDemoState(state) ||
            !string.Equals(state.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            LicenseLogger.Write("Demo durumu doğrulanamadı.");
            return new LicenseRuntimeInfo
            {
                Mode = LicenseMode.Invalid,
                CanLaunch = false,
                StatusText = "Demo verisi doğrulanamadı. Lütfen geçerli lisans dosyasıyla etkinleştirin.",
                MachineId = machineId
            };
        }

        DateTime nowUtc = DateTime.UtcNow;
        // Allows one day of backward clock skew. If last seen was at hour 100, a current time of
        // hour 75 is rejected and hour 77 passes.
        if (nowUtc < state.LastSeenUtc.AddDays(-1))
        {
            LicenseLogger.Write("Demo için sistem tarihi geri alınmış görünüyor.");
            return new LicenseRuntimeInfo
            {
                Mode = LicenseMode.Expired,
                CanLaunch = false,
                StatusText = "Demo süresi doğrulanamadı. Lütfen lisans dosyası girin.",
                MachineId = machineId
            };
        }

        // Saved before anything is counted, so every launch that gets this far advances
        // LastSeenUtc, even when the trial turns out to be over.
        state.LastSeenUtc = nowUtc;
        await _demoStateStore.SaveAsync(state);

        int totalRecords = await _recordCounter.CountAsync();
        // Counts whole UTC calendar days since the first run. With the first run on day 0, day 13
        // leaves 1 day and day 14 leaves 0.
        int daysRemaining = Math.Max(0, DemoDays - (int)Math.Floor((nowUtc.Date - state.FirstRunUtc.Date).TotalDays));
        int recordsRemaining = Math.Max(0, DemoRecordLimit - totalRecords);
        // Launch depends only on the days left; the record limit is reported but not enforced
        // here.
        bool canLaunch = daysRemaining > 0;

        return new LicenseRuntimeInfo
        {
            Mode = canLaunch ? LicenseMode.Demo : LicenseMode.Expired,
            CanLaunch = canLaunch,
            StatusText = canLaunch ? "Demo modu etkin." : "Demo süresi doldu. Devam etmek için lisans girmeniz gerekir.",
            MachineId = machineId,
            DemoDaysRemaining = daysRemaining,
            RemainingRecordCount = recordsRemaining,
            TotalRecordCount = totalRecords,
            MaxUsers = 1,
            MaxMachines = 1,
            Edition = "Demo"
        };
    }
}
