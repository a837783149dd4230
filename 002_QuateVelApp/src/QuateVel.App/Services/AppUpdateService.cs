/*
 * Reads a JSON update manifest over HTTP and, when it offers a newer version, downloads the
 * installer and schedules it to run after this process exits. CheckForUpdatesAsync compares the
 * manifest's versions with the running assembly's version and returns an AppUpdateCheckResult, and
 * DownloadAndLaunchUpdateAsync takes that result, so a check must come first. The download goes
 * through URL validation, a staging folder under local application data, file name and installer
 * type resolution, a content-type check, a copy to disk, a check of the leading bytes and a hidden
 * PowerShell launcher that waits for this process. Both sides of every version comparison pass
 * through the same text normalization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace QuateVel.App.Services
{
    public sealed class AppUpdateService
    {
        /// <summary>
        /// The environment variable is read on every access, so changing it affects later checks;
        /// when it is unset the built-in address is used.
        /// </summary>
        private static Uri ManifestUri => new(Environment.GetEnvironmentVariable("QUATEVEL_UPDATE_MANIFEST_URL") ?? "https://updates.example/updates/quatevel/latest.json");
        /// <summary>
        /// Web defaults plus case-insensitive names; the snake_case manifest fields are mapped by
        /// attributes on AppUpdateManifest.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Applies only to the installer download; the manifest request uses its own 12-second
        /// client.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);

        private enum InstallerKind
        {
            Exe,
            Msi
        }

        /// <summary>
        /// Recomputed from assembly attributes on each read.
        /// </summary>
        public string CurrentVersion => ReadCurrentVersion();

        public string UpdateChannelUrl => ManifestUri.ToString();

        /// <summary>
        /// Failure cases throw instead of returning a result: a non-success HTTP status throws from
        /// EnsureSuccessStatusCode, and a null manifest, another app name or a missing version
        /// throw InvalidOperationException.
        /// </summary>
        public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12),
            };

            using var response = await httpClient.GetAsync(ManifestUri, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<AppUpdateManifest>(responseStream, JsonOptions, cancellationToken);
            if (manifest is null)
            {
                throw new InvalidOperationException("Guncelleme manifesti okunamadi.");
            }

            // A missing App field is accepted; only a non-empty name other than QuateVel, compared
            // without regard to case, is rejected.
            if (!string.IsNullOrWhiteSpace(manifest.App) &&
                !string.Equals(manifest.App, "QuateVel", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Manifest QuateVel icin gecersiz.");
            }

            if (string.IsNullOrWhiteSpace(manifest.Version))
            {
                throw new InvalidOperationException("Manifest icinde surum bilgisi bulunamadi.");
            }

            var currentVersion = CurrentVersion;
            var currentVersionValue = ParseVersion(currentVersion);
            var latestVersionValue = ParseVersion(manifest.Version);
            // A missing or unparsable minimum version becomes 0.0.0.
            var minimumRequiredVersionValue = ParseVersion(manifest.MinSupportedVersion);

            // Version compares part counts too: current 1.2.0 against a manifest "v1.3.0-beta"
            // normalizes to 1.3.0 and counts as newer, but a manifest "1.2" is lower than a
            // current 1.2.0. With min_supported_version 1.2.5 and current 1.2.0 the update is
            // mandatory.
            var isUpdateAvailable = latestVersionValue > currentVersionValue;
            var isMandatoryUpdate = minimumRequiredVersionValue > currentVersionValue;
            var publishedAt = ParsePublishedAt(manifest.PublishedAt);
            // A null notes array becomes empty; blank entries are dropped and the rest are
            // trimmed.
            var notes = (manifest.Notes ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToArray();

            return new AppUpdateCheckResult(
                CurrentVersion: currentVersion,
                LatestVersion: manifest.Version.Trim(),
                IsUpdateAvailable: isUpdateAvailable,
                IsMandatoryUpdate: isMandatoryUpdate,
                DownloadUrl: manifest.DownloadUrl?.Trim(),
                PublishedAt: publishedAt,
                Notes: notes);
        }

        /// <summary>
        /// The two early cases return a failed result, while later problems throw: a bad URL, an
        /// HTTP error, a wrong extension, an HTML response, a bad package or a launcher that fails
        /// to start. Success means the installer is scheduled, not installed.
        /// </summary>
        public async Task<AppUpdateInstallResult> DownloadAndLaunchUpdateAsync(
            AppUpdateCheckResult updateResult,
            CancellationToken cancellationToken = default)
        {
            if (!updateResult.IsUpdateAvailable)
            {
                return new AppUpdateInstallResult(
                    Success: false,
                    Message: "Kurulacak yeni bir sürüm bulunmuyor.",
                    InstallerPath: null);
            }

            if (string.IsNullOrWhiteSpace(updateResult.DownloadUrl))
            {
                return new AppUpdateInstallResult(
                    Success: false,
                    Message: "Güncelleme paketi bağlantısı bulunamadı.",
                    InstallerPath: null);
            }

            // The URL is validated before the staging folder is created, so a bad link creates no
            // directory.
            var downloadUri = CreateDownloadUri(updateResult.DownloadUrl);
            var stagingDirectory = PrepareStagingDirectory();

            using var httpClient = new HttpClient
            {
                Timeout = DownloadTimeout,
            };

            // ResponseHeadersRead makes the headers available for naming and validation before the
            // body is streamed to disk, without first buffering the whole package in memory.
            using var response = await httpClient.GetAsync(
                downloadUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();

            var fileName = DeterminePackageFileName(downloadUri, response, updateResult.LatestVersion);
            var installerKind = ResolveInstallerKind(fileName);
            var installerPath = Path.Combine(stagingDirectory, fileName);

            // This and ResolveInstallerKind run before the file is created, so a rejected response
            // leaves no file behind.
            ValidateResponseHeaders(response, fileName);

            // FileMode.Create overwrites a file of the same name in the staging folder; both
            // streams are disposed before ValidateDownloadedPackage reopens the file.
            await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await responseStream.CopyToAsync(fileStream, cancellationToken);
                await fileStream.FlushAsync(cancellationToken);
            }

            ValidateDownloadedPackage(installerPath, installerKind);
            LaunchInstallerAfterExit(installerPath, installerKind);

            return new AppUpdateInstallResult(
                Success: true,
                Message: "Güncelleme indirildi. QuateVel kapandığında kurulum başlatılacak.",
                InstallerPath: installerPath);
        }

        /// <summary>
        /// Tries the informational version, then the assembly version, then falls back to "1.0.0".
        /// </summary>
        private static string ReadCurrentVersion()
        {
            var assembly = typeof(App).Assembly;
            var infoVersion = assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(infoVersion))
            {
                return NormalizeVersionText(infoVersion);
            }

            var assemblyVersion = assembly.GetName().Version;
            if (assemblyVersion is not null)
            {
                return NormalizeVersionText(assemblyVersion.ToString());
            }

            return "1.0.0";
        }

        /// <summary>
        /// Null, blank or unparsable text becomes 0.0.0, so a malformed manifest version does not
        /// count as newer than a normal current version.
        /// </summary>
        private static Version ParseVersion(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new Version(0, 0, 0);
            }

            return Version.TryParse(NormalizeVersionText(value), out var parsed)
                ? parsed
                : new Version(0, 0, 0);
        }

        /// <summary>
        /// Trace: " v2.4.1-rc.1+build.7 " is trimmed, loses the leading v, is cut at '-' to "2.4.1"
        /// (which also removes the '+' part), and keeps "2.4.1". Without a '-', "1.0.0+abc" is cut
        /// at '+' to "1.0.0".
        /// </summary>
        private static string NormalizeVersionText(string value)
        {
            var text = value.Trim();
            if (text.StartsWith('v') || text.StartsWith('V'))
            {
                text = text[1..];
            }

            var prereleaseIndex = text.IndexOf('-');
            if (prereleaseIndex >= 0)
            {
                text = text[..prereleaseIndex];
            }

            var metadataIndex = text.IndexOf('+');
            if (metadataIndex >= 0)
            {
                text = text[..metadataIndex];
            }

            // Other characters are removed rather than split on, so "1.2b3" becomes "1.23";
            // nothing left yields "0.0.0".
            var numericPart = new string(text.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());

            return string.IsNullOrWhiteSpace(numericPart) ? "0.0.0" : numericPart;
        }

        /// <summary>
        /// AssumeUniversal reads timestamps without an offset as UTC; unparsable text gives null
        /// instead of throwing.
        /// </summary>
        private static DateTimeOffset? ParsePublishedAt(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Only absolute http or https addresses pass; any other scheme or relative text throws.
        /// </summary>
        private static Uri CreateDownloadUri(string value)
        {
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new InvalidOperationException("Güncelleme bağlantısı geçerli değil.");
            }

            return uri;
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder exists, so the same folder is reused across
        /// downloads.
        /// </summary>
        private static string PrepareStagingDirectory()
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ExampleVendor",
                "QuateVel",
                "Updates");

            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Name priority is the Content-Disposition FileNameStar, then FileName, then the last
        /// segment of the URL path, then a name built from the version. Path.GetFileName strips any
        /// directory part from a header name. Example: with no header, a URL ending in
        /// QuateVel-2.0.msi gives "QuateVel-2.0.msi", and a header name "setup" gets ".exe"
        /// appended.
        /// </summary>
        private static string DeterminePackageFileName(Uri downloadUri, HttpResponseMessage response, string latestVersion)
        {
            var contentDispositionName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName;

            var suggested = string.IsNullOrWhiteSpace(contentDispositionName)
                ? Path.GetFileName(downloadUri.LocalPath)
                : contentDispositionName.Trim().Trim('"');

            if (string.IsNullOrWhiteSpace(suggested))
            {
                suggested = $"QuateVel-Setup-{NormalizeVersionText(latestVersion)}.exe";
            }

            suggested = Path.GetFileName(suggested);

            if (string.IsNullOrWhiteSpace(Path.GetExtension(suggested)))
            {
                suggested = suggested + ".exe";
            }

            return suggested;
        }

        /// <summary>
        /// The extension is compared in lower case; anything other than .exe or .msi throws before
        /// the body is downloaded.
        /// </summary>
        private static InstallerKind ResolveInstallerKind(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();

            return extension switch
            {
                ".exe" => InstallerKind.Exe,
                ".msi" => InstallerKind.Msi,
                _ => throw new InvalidOperationException("Güncelleme paketi .exe veya .msi formatında olmalıdır.")
            };
        }

        /// <summary>
        /// Only media types containing "html" are rejected; a missing Content-Type passes.
        /// </summary>
        private static void ValidateResponseHeaders(HttpResponseMessage response, string fileName)
        {
            var contentType = response.Content.Headers.ContentType?.MediaType;
            if (!string.IsNullOrWhiteSpace(contentType) &&
                contentType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"İndirme bağlantısı kurulum paketi yerine bir web sayfası döndürdü: {fileName}");
            }
        }

        /// <summary>
        /// The file must hold at least 8 bytes; the leading bytes are compared with fixed values
        /// for the chosen kind, two bytes for exe and all eight for msi.
        /// </summary>
        private static void ValidateDownloadedPackage(string installerPath, InstallerKind installerKind)
        {
            var fileInfo = new FileInfo(installerPath);
            if (!fileInfo.Exists || fileInfo.Length < 8)
            {
                throw new InvalidOperationException("İndirilen güncelleme paketi eksik veya bozuk görünüyor.");
            }

            Span<byte> signature = stackalloc byte[8];
            using (var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A read that returns fewer than 8 bytes is treated as a failure.
                var bytesRead = stream.Read(signature);
                if (bytesRead < 8)
                {
                    throw new InvalidOperationException("İndirilen güncelleme paketi doğrulanamadı.");
                }

                var isValidExe = installerKind == InstallerKind.Exe &&
                                 signature[0] == 0x4D &&
                                 signature[1] == 0x5A;

                var isValidMsi = installerKind == InstallerKind.Msi &&
                                 signature[0] == 0xD0 &&
                                 signature[1] == 0xCF &&
                                 signature[2] == 0x11 &&
                                 signature[3] == 0xE0 &&
                                 signature[4] == 0xA1 &&
                                 signature[5] == 0xB1 &&
                                 signature[6] == 0x1A &&
                                 signature[7] == 0xE1;

                if (!isValidExe && !isValidMsi)
                {
                    throw new InvalidOperationException("İndirilen dosya geçerli bir kurulum paketi değil.");
                }
            }
        }

        /// <summary>
        /// Writes a PowerShell script next to the installer and starts it hidden with this process
        /// ID. The script polls every 500 ms for up to 3 minutes until the process is gone, waits
        /// 700 ms more, then runs msiexec /i for msi or the installer itself. The method does not
        /// wait for the script, and the installer still starts after the deadline if the app has
        /// not exited.
        /// </summary>
        private static void LaunchInstallerAfterExit(string installerPath, InstallerKind installerKind)
        {
            var currentProcessId = Environment.ProcessId;

            // The timestamp in the name, to the second, keeps scripts from separate runs apart;
            // the temp folder is used when the installer path has no directory.
            var scriptPath = Path.Combine(
                Path.GetDirectoryName(installerPath) ?? Path.GetTempPath(),
                $"launch-update-{DateTime.Now:yyyyMMddHHmmss}.ps1");

            const string scriptContent = """
            param(
                [int]$ProcessIdToWait,
                [string]$InstallerPath,
                [string]$InstallerKind
            )

            $ErrorActionPreference = 'SilentlyContinue'
            $deadline = (Get-Date).AddMinutes(3)

            while ((Get-Process -Id $ProcessIdToWait -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)) {
                Start-Sleep -Milliseconds 500
            }

            Start-Sleep -Milliseconds 700

            if ($InstallerKind -eq 'msi') {
                Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', $InstallerPath)
            }
            else {
                Start-Process -FilePath $InstallerPath
            }
            """;

            File.WriteAllText(scriptPath, scriptContent);

            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            // ArgumentList passes each item as a separate argument, so paths with spaces need no
            // manual quoting; the named values after -File bind to the script's param block.
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-WindowStyle");
            startInfo.ArgumentList.Add("Hidden");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add("-ProcessIdToWait");
            startInfo.ArgumentList.Add(currentProcessId.ToString(CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("-InstallerPath");
            startInfo.ArgumentList.Add(installerPath);
            startInfo.ArgumentList.Add("-InstallerKind");
            // Produces "exe" or "msi" to match the script's 'msi' test.
            startInfo.ArgumentList.Add(installerKind.ToString().ToLowerInvariant());

            // A non-null process only means PowerShell started, not that the installer ran.
            if (Process.Start(startInfo) is null)
            {
                throw new InvalidOperationException("Güncelleme başlatıcı işlemi açılamadı.");
            }
        }

        /// <summary>
        /// Deserialization target for the manifest; the release_page field is what fills
        /// DownloadUrl.
        /// </summary>
        private sealed class AppUpdateManifest
        {
            public string? App { get; init; }
            public string? Version { get; init; }
            [JsonPropertyName("min_supported_version")]
            public string? MinSupportedVersion { get; init; }
            [JsonPropertyName("release_page")]
            public string? DownloadUrl { get; init; }
            [JsonPropertyName("published_at")]
            public string? PublishedAt { get; init; }
            public string[]? Notes { get; init; }
        }
    }

    public sealed record AppUpdateCheckResult(
        string CurrentVersion,
        string LatestVersion,
        bool IsUpdateAvailable,
        bool IsMandatoryUpdate,
        string? DownloadUrl,
        DateTimeOffset? PublishedAt,
        IReadOnlyList<string> Notes)
    {
        /// <summary>
        /// The same blank test that DownloadAndLaunchUpdateAsync uses to refuse a download.
        /// </summary>
        public bool HasDownloadUrl => !string.IsNullOrWhiteSpace(DownloadUrl);
    }
}
