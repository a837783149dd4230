/*
 * Backs up, lists, prunes and restores the application's SQLite database, with settings and an
 * operation log kept through BackupSettingsRepository. Settings are read fresh from the repository
 * on each public call and turned into a model. That model gives both the user-chosen parent folder
 * and the backup subfolder under it. Backup and restore share one process-wide semaphore, so only
 * one copy or replace runs at a time. Each attempt ends by writing a status into the settings row
 * and adding a log entry, and failures come back as a result object rather than an exception.
 */
using QuateVel.Core.Security;
using QuateVel.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace QuateVel.App.Services;

public sealed class BackupService
{
    /// <summary>
    /// Subfolder created under the user-chosen folder; every backup, listing and prune works inside
    /// it, never in the chosen folder itself.
    /// </summary>
    private const string BackupFolderName = "QUATEVEL_Backups";
    /// <summary>
    /// Listing and pruning match only "QUATEVEL_Backup_*.db", so restore safety copies are never
    /// shown or deleted by the retention count.
    /// </summary>
    private const string BackupFilePrefix = "QUATEVEL_Backup_";
    private const string RestoreSafetyPrefix = "QUATEVEL_RestoreSafety_";
    /// <summary>
    /// Static, so it is shared by every BackupService instance and serializes backup and restore
    /// across the whole process.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);
    private readonly BackupSettingsRepository _repository = new();

    public async Task<BackupSettingsModel> GetSettingsAsync()
    {
        BackupSettingsRow row = await _repository.GetAsync();
        return ToSettingsModel(row);
    }

    /// <summary>
    /// Returns an empty list when no folder is set or the backup subfolder is missing, so callers
    /// never have to handle a missing directory.
    /// </summary>
    public async Task<IReadOnlyList<BackupFileItem>> GetBackupFilesAsync()
    {
        BackupSettingsModel settings = await GetSettingsAsync();
        string? backupDirectory = settings.YedekKlasoruYolu;

        if (string.IsNullOrWhiteSpace(backupDirectory) || !Directory.Exists(backupDirectory))
        {
            return [];
        }

        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");

        // Only top-level files matching the backup prefix are listed, newest first by last write
        // time, with date and size pre-formatted in tr-TR culture for display.
        return Directory
            .EnumerateFiles(backupDirectory, $"{BackupFilePrefix}*.db", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => new BackupFileItem
            {
                DosyaAdi = file.Name,
                DosyaYolu = file.FullName,
                OlusturmaTarihi = file.LastWriteTime,
                BoyutBayt = file.Length,
                OlusturmaGorunumu = file.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", culture),
                BoyutGorunumu = FormatFileSize(file.Length)
            })
            .ToList();
    }

    /// <summary>
    /// Stored timestamps are parsed and converted to local time; a log whose date cannot be parsed
    /// shows "-" instead of failing the whole list.
    /// </summary>
    public async Task<IReadOnlyList<BackupLogItem>> GetRecentLogsAsync(int take = 12)
    {
        IReadOnlyList<BackupLogRow> logs = await _repository.GetRecentLogsAsync(take);
        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");

        return logs.Select(log => new BackupLogItem
        {
            IslemTuru = log.IslemTuru,
            Durum = log.Durum,
            DosyaAdi = string.IsNullOrWhiteSpace(log.DosyaYolu) ? null : Path.GetFileName(log.DosyaYolu),
            KullaniciAdi = log.KullaniciAdi,
            IslemTarihiGorunumu = DisplayFormatter.ParseDateTime(log.IslemTarihi)?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", culture) ?? "-"
        }).ToList();
    }

    /// <summary>
    /// Saves the user's choices while keeping the last-success date and file from the current row,
    /// so changing settings does not erase backup history.
    /// </summary>
    public async Task SaveSettingsAsync(
        string? selectedFolderPath,
        bool otomatikYedeklemeAktifMi,
        bool acilistaYedekAl,
        bool kapanistaYedekAl,
        int maksimumYedekSayisi)
    {
        BackupSettingsRow current = await _repository.GetAsync();
        string? normalizedPath = NormalizeFolderPath(selectedFolderPath);

        // The backup subfolder is created right away, so a folder that cannot be written to fails
        // here instead of at the first backup.
        if (!string.IsNullOrWhiteSpace(normalizedPath))
        {
            Directory.CreateDirectory(Path.Combine(normalizedPath, BackupFolderName));
        }

        await _repository.UpsertAsync(
            klasorYolu: normalizedPath,
            otomatikYedeklemeAktifMi: otomatikYedeklemeAktifMi,
            acilistaYedekAl: acilistaYedekAl,
            kapanistaYedekAl: kapanistaYedekAl,
            maksimumYedekSayisi: maksimumYedekSayisi < 1 ? 20 : maksimumYedekSayisi,
            sonBasariliYedeklemeTarihi: current?.SonBasariliYedeklemeTarihi,
            sonYedekDosyasi: current?.SonYedekDosyasi,
            sonDurum: DetermineStatusText(normalizedPath, current?.SonDurum));
    }

    public async Task<BackupOperationResult> CreateManualBackupAsync(AuthenticatedUser user)
    {
        return await CreateBackupAsync("Manuel Yedekleme", user.Id, user.KullaniciAdi);
    }

    public async Task<BackupOperationResult> PerformStartupBackupIfEnabledAsync()
    {
        BackupSettingsModel settings = await GetSettingsAsync();

        // Both the master switch and the startup switch must be on; when either is off the result
        // is a success, so startup does not report a skipped backup as an error.
        if (!settings.OtomatikYedeklemeAktifMi || !settings.AcilistaYedekAl)
        {
            return new BackupOperationResult
            {
                Success = true,
                Message = "Açılış yedeği devre dışı."
            };
        }

        return await CreateBackupAsync("Açılış Yedeği", null, "Sistem");
    }

    public async Task<BackupOperationResult> PerformShutdownBackupIfEnabledAsync(AuthenticatedUser? user)
    {
        BackupSettingsModel settings = await GetSettingsAsync();

        if (!settings.OtomatikYedeklemeAktifMi || !settings.KapanistaYedekAl)
        {
            return new BackupOperationResult
            {
                Success = true,
                Message = "Kapanış yedeği devre dışı."
            };
        }

        // Without a signed-in user the shutdown backup is logged with no user id and the name
        // "Sistem".
        return await CreateBackupAsync("Kapanış Yedeği", user?.Id, user?.KullaniciAdi ?? "Sistem");
    }

    /// <summary>
    /// Restore order: role check, folder check, source check, then under the lock: validate the
    /// source, copy the live database as a safety file, stage the backup next to the live file,
    /// validate the staged copy, and swap it in.
    /// </summary>
    public async Task<BackupOperationResult> RestoreBackupAsync(string backupFilePath, AuthenticatedUser user)
    {
        // Only the administrator role may restore; other roles get a failure with nothing logged.
        if (user.Rol is not UserRole.Yonetici)
        {
            return new BackupOperationResult
            {
                Success = false,
                Message = "Yedekten geri yükleme yalnızca yönetici tarafından yapılabilir."
            };
        }

        BackupSettingsModel settings = await GetSettingsAsync();
        string? backupDirectory = settings.YedekKlasoruYolu;

        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            return new BackupOperationResult
            {
                Success = false,
                Message = "Önce bir yedekleme klasörü seçin."
            };
        }

        if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath))
        {
            return new BackupOperationResult
            {
                Success = false,
                Message = "Seçilen yedek dosyası bulunamadı."
            };
        }

        // The early checks run before the lock; everything that touches database files runs inside
        // it.
        await SyncLock.WaitAsync();

        try
        {
            BackupOperationResult validation = ValidateBackupFile(backupFilePath);

            if (!validation.Success)
            {
                await LogAsync("Geri Yükleme", "Başarısız", backupFilePath, validation.Message, user.Id, user.KullaniciAdi);
                return validation;
            }

            string currentDbPath = DbPaths.GetDatabasePath();
            string dbDirectory = Path.GetDirectoryName(currentDbPath) ?? AppContext.BaseDirectory;

            Directory.CreateDirectory(dbDirectory);

            // The safety copy uses a separate prefix, so it sits in the backup folder without
            // counting toward the retention limit.
            string safetyBackupPath = Path.Combine(
                backupDirectory,
                $"{RestoreSafetyPrefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db");

            BackupOperationResult safetyResult = await CreateDatabaseCopyAsync(currentDbPath, safetyBackupPath);

            if (!safetyResult.Success)
            {
                await LogAsync("Geri Yükleme", "Başarısız", backupFilePath, safetyResult.Message, user.Id, user.KullaniciAdi);
                return safetyResult;
            }

            // Pooled connections can keep the live database file open, and clearing the pools here
            // releases those handles before the files are copied and swapped.
            SqliteConnection.ClearAllPools();

            // Staging in the database's own directory keeps the later Replace or Move on the same
            // volume as the live file.
            string incomingPath = Path.Combine(dbDirectory, "quatevel.restore-incoming.db");
            File.Copy(backupFilePath, incomingPath, overwrite: true);

            // The staged copy is validated again because File.Copy may have produced a bad or
            // partial file.
            BackupOperationResult incomingValidation = ValidateBackupFile(incomingPath);

            if (!incomingValidation.Success)
            {
                SafeDelete(incomingPath);
                await LogAsync("Geri Yükleme", "Başarısız", backupFilePath, incomingValidation.Message, user.Id, user.KullaniciAdi);
                return incomingValidation;
            }

            // Validation just opened a pooled connection to the staged file, so the pools are
            // cleared a second time before Replace or Move needs exclusive access.
            SqliteConnection.ClearAllPools();

            // File.Replace needs an existing destination; when there is no live database yet, the
            // staged file is moved into place instead.
            if (File.Exists(currentDbPath))
            {
                File.Replace(incomingPath, currentDbPath, null, true);
            }
            else
            {
                File.Move(incomingPath, currentDbPath, true);
            }

            // After a restore, the restored file's name is stored as the last backup file and the
            // success date is set to now.
            await UpdateSettingsAfterSuccessAsync(Path.GetFileName(backupFilePath), "Başarılı");
            await LogAsync("Geri Yükleme", "Başarılı", backupFilePath, "Seçilen yedek geri yüklendi.", user.Id, user.KullaniciAdi);

            return new BackupOperationResult
            {
                Success = true,
                Message = "Geri yükleme tamamlandı. Değişikliklerin tam uygulanması için uygulamayı yeniden başlatın.",
                FilePath = backupFilePath
            };
        }
        catch (Exception ex)
        {
            await UpdateFailureStatusAsync("Başarısız");
            await LogAsync("Geri Yükleme", "Başarısız", backupFilePath, ex.Message, user.Id, user.KullaniciAdi);

            return new BackupOperationResult
            {
                Success = false,
                Message = "Geri yükleme tamamlanamadı. Mevcut veritabanı korunmuştur."
            };
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Shared worker for manual, startup and shutdown backups; operationType is only the label
    /// written to the log.
    /// </summary>
    private async Task<BackupOperationResult> CreateBackupAsync(string operationType, long? userId, string userName)
    {
        BackupSettingsModel settings = await GetSettingsAsync();

        // A missing folder is recorded as the "Klasör Seçilmedi" status and logged, without taking
        // the lock.
        if (string.IsNullOrWhiteSpace(settings.KlasorYolu))
        {
            const string message = "Yedekleme klasörü seçilmedi.";
            await UpdateFailureStatusAsync("Klasör Seçilmedi");
            await LogAsync(operationType, "Başarısız", null, message, userId, userName);

            return new BackupOperationResult
            {
                Success = false,
                Message = message
            };
        }

        await SyncLock.WaitAsync();

        try
        {
            string backupDirectory = EnsureBackupDirectory(settings.KlasorYolu!);
            // Names use local time to the second, e.g. "QUATEVEL_Backup_2024-03-05_14-07-09.db";
            // that date is only an example of the format.
            string fileName = $"{BackupFilePrefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db";
            string targetPath = Path.Combine(backupDirectory, fileName);
            string sourceDbPath = DbPaths.GetDatabasePath();

            BackupOperationResult result = await CreateDatabaseCopyAsync(sourceDbPath, targetPath);

            if (!result.Success)
            {
                await UpdateFailureStatusAsync("Başarısız");
                await LogAsync(operationType, "Başarısız", targetPath, result.Message, userId, userName);
                return result;
            }

            // Pruning runs only after a successful copy, and the new file is the newest, so it is
            // always among those kept.
            CleanupOldBackups(backupDirectory, settings.MaksimumYedekSayisi);
            await UpdateSettingsAfterSuccessAsync(fileName, "Başarılı");
            await LogAsync(operationType, "Başarılı", targetPath, "Yedekleme tamamlandı.", userId, userName);

            return new BackupOperationResult
            {
                Success = true,
                Message = "Yedekleme başarıyla tamamlandı.",
                FilePath = targetPath
            };
        }
        catch (Exception ex)
        {
            await UpdateFailureStatusAsync("Başarısız");
            await LogAsync(operationType, "Başarısız", null, ex.Message, userId, userName);

            return new BackupOperationResult
            {
                Success = false,
                Message = "Yedekleme işlemi başarısız oldu."
            };
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder already exists, so this is safe to call
    /// on every backup.
    /// </summary>
    private static string EnsureBackupDirectory(string baseFolder)
    {
        string backupDirectory = Path.Combine(baseFolder, BackupFolderName);
        Directory.CreateDirectory(backupDirectory);
        return backupDirectory;
    }

    /// <summary>
    /// Uses SQLite's online backup API through BackupDatabase, so the copy is a consistent database
    /// snapshot even while the app has other connections open, unlike a raw file copy.
    /// </summary>
    private async Task<BackupOperationResult> CreateDatabaseCopyAsync(string sourceDbPath, string targetPath)
    {
        try
        {
            string targetDirectory = Path.GetDirectoryName(targetPath) ?? AppContext.BaseDirectory;

            Directory.CreateDirectory(targetDirectory);

            await using SqliteConnection source = new($"Data Source={sourceDbPath}");
            await source.OpenAsync();

            await using var target = new SqliteConnection($"Data Source={targetPath}");
            await target.OpenAsync();
            source.BackupDatabase(target);

            // The finished copy is validated before success is reported, so a copy that cannot be
            // read comes back as a failure.
            BackupOperationResult validation = ValidateBackupFile(targetPath);

            return validation.Success
                ? new BackupOperationResult
                {
                    Success = true,
                    Message = "Tamamlandı.",
                    FilePath = targetPath
                }
                : validation;
        }
        catch (Exception ex)
        {
            return new BackupOperationResult
            {
                Success = false,
                Message = $"Yedek dosyası oluşturulamadı: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Checks only that the file opens as a SQLite database and that its schema version can be
    /// read, not which tables it holds.
    /// </summary>
    private BackupOperationResult ValidateBackupFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new BackupOperationResult
                {
                    Success = false,
                    Message = "Yedek dosyası bulunamadı."
                };
            }

            // Read-only mode means validating never changes or creates the file being checked.
            using var connection = new SqliteConnection($"Data Source={filePath};Mode=ReadOnly");
            connection.Open();

            using var command = connection.CreateCommand();
            // Opening alone may not read the file header; this query forces a read, so a file that
            // is not a database throws here and is caught below.
            command.CommandText = "PRAGMA schema_version;";
            command.ExecuteScalar();

            return new BackupOperationResult
            {
                Success = true,
                Message = "Dosya geçerli.",
                FilePath = filePath
            };
        }
        catch
        {
            return new BackupOperationResult
            {
                Success = false,
                Message = "Seçilen dosya geçerli bir QUATEVEL yedeği değil veya okunamıyor."
            };
        }
    }

    /// <summary>
    /// Re-reads the row and writes every field back, changing only the success date (UTC,
    /// round-trip "O" format), the last file and the status; flags stored as 1 map to true, and a
    /// missing row gives defaults.
    /// </summary>
    private async Task UpdateSettingsAfterSuccessAsync(string fileName, string status)
    {
        BackupSettingsRow current = await _repository.GetAsync();

        await _repository.UpsertAsync(
            klasorYolu: current?.KlasorYolu,
            otomatikYedeklemeAktifMi: current?.OtomatikYedeklemeAktifMi == 1,
            acilistaYedekAl: current?.AcilistaYedekAl == 1,
            kapanistaYedekAl: current?.KapanistaYedekAl == 1,
            maksimumYedekSayisi: current?.MaksimumYedekSayisi ?? 20,
            sonBasariliYedeklemeTarihi: DateTime.UtcNow.ToString("O"),
            sonYedekDosyasi: fileName,
            sonDurum: status);
    }

    /// <summary>
    /// Same read-and-write-back as the success path, but keeps the last success date and file, so a
    /// failure never hides the last good backup.
    /// </summary>
    private async Task UpdateFailureStatusAsync(string status)
    {
        BackupSettingsRow current = await _repository.GetAsync();

        await _repository.UpsertAsync(
            klasorYolu: current?.KlasorYolu,
            otomatikYedeklemeAktifMi: current?.OtomatikYedeklemeAktifMi == 1,
            acilistaYedekAl: current?.AcilistaYedekAl == 1,
            kapanistaYedekAl: current?.KapanistaYedekAl == 1,
            maksimumYedekSayisi: current?.MaksimumYedekSayisi ?? 20,
            sonBasariliYedeklemeTarihi: current?.SonBasariliYedeklemeTarihi,
            sonYedekDosyasi: current?.SonYedekDosyasi,
            sonDurum: status);
    }

    private async Task LogAsync(string operationType, string status, string? filePath, string message, long? userId, string? userName)
    {
        await _repository.AddLogAsync(operationType, status, filePath, message, userId, userName);
    }

    /// <summary>
    /// Keeps the newest keep files by last write time and deletes the rest; with maxBackups 0 the
    /// limit becomes 20, so 23 backups lose the 3 oldest.
    /// </summary>
    private static void CleanupOldBackups(string backupDirectory, int maxBackups)
    {
        int keep = maxBackups < 1 ? 20 : maxBackups;

        var files = Directory
            .EnumerateFiles(backupDirectory, $"{BackupFilePrefix}*.db", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();

        foreach (var oldFile in files.Skip(keep))
        {
            SafeDelete(oldFile.FullName);
        }
    }

    /// <summary>
    /// Errors are swallowed, so a locked or missing file never fails a backup, a prune or a restore
    /// cleanup.
    /// </summary>
    private static void SafeDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts a null row: every flag becomes false, the maximum becomes 20, and both folder paths
    /// become null.
    /// </summary>
    private static BackupSettingsModel ToSettingsModel(BackupSettingsRow? row)
    {
        string? normalized = NormalizeFolderPath(row?.KlasorYolu);

        return new BackupSettingsModel
        {
            KlasorYolu = normalized,
            OtomatikYedeklemeAktifMi = row?.OtomatikYedeklemeAktifMi == 1,
            AcilistaYedekAl = row?.AcilistaYedekAl == 1,
            KapanistaYedekAl = row?.KapanistaYedekAl == 1,
            MaksimumYedekSayisi = row?.MaksimumYedekSayisi > 0 ? row.MaksimumYedekSayisi : 20,
            SonBasariliYedeklemeTarihi = DisplayFormatter.ParseDateTime(row?.SonBasariliYedeklemeTarihi),
            SonYedekDosyasi = row?.SonYedekDosyasi,
            SonDurum = DetermineStatusText(normalized, row?.SonDurum),
            YedekKlasoruYolu = string.IsNullOrWhiteSpace(normalized) ? null : Path.Combine(normalized, BackupFolderName)
        };
    }

    /// <summary>
    /// A missing folder always gives "Klasör Seçilmedi"; otherwise any stored status is kept, and
    /// "Hazır" is used only when none was stored.
    /// </summary>
    private static string DetermineStatusText(string? baseFolder, string? existingStatus)
    {
        if (string.IsNullOrWhiteSpace(baseFolder))
        {
            return "Klasör Seçilmedi";
        }

        if (!string.IsNullOrWhiteSpace(existingStatus))
        {
            return existingStatus;
        }

        return "Hazır";
    }

    /// <summary>
    /// Whitespace-only input becomes null, so an empty selection and no selection are handled the
    /// same way.
    /// </summary>
    private static string? NormalizeFolderPath(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        return folderPath.Trim();
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is GB; 1536 gives "1.5 KB" and
    /// 5,000,000 gives "4.77 MB", with up to two decimals and the decimal separator of the current
    /// culture.
    /// </summary>
    private static string FormatFileSize(long sizeInBytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        double len = sizeInBytes;
        int order = 0;

        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        return $"{len:0.##} {sizes[order]}";
    }
}
