/*
 * Picks a writable folder for quatevel.db and builds the connection string from it.
 * GetConnectionString goes through GetDatabasePath to GetWritableDirectory. That method first
 * copies any legacy database into the QUATEVEL folders under local application data and documents,
 * then returns the first candidate folder that passes a write test. Nothing is cached, so the
 * migration and write checks run again on every call.
 */
namespace QuateVel.Data;

public static class DbPaths
{
    private static readonly string LegacyAppDirectoryName = "Fide" + "Takip";
    public static string GetConnectionString() => $"Data Source={GetDatabasePath()}";

    public static string GetDatabasePath()
    {
        var dir = GetWritableDirectory();
        return Path.Combine(dir, "quatevel.db");
    }

    private static string GetWritableDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        TryMigrateLegacyDatabase(Path.Combine(local, LegacyAppDirectoryName), Path.Combine(local, "QUATEVEL"));
        TryMigrateLegacyDatabase(Path.Combine(documents, LegacyAppDirectoryName), Path.Combine(documents, "QUATEVEL"));

        // Order sets preference: local application data, then documents, then a Data folder beside
        // the executable. If none passes the write test, an exception is thrown.
        var candidates = new[]
        {
            Path.Combine(local, "QUATEVEL"),
            Path.Combine(documents, "QUATEVEL"),
            Path.Combine(AppContext.BaseDirectory, "Data")
        };

        foreach (var candidate in candidates)
        {
            if (TryPrepareDirectory(candidate)) return candidate;
        }

        throw new InvalidOperationException("QUATEVEL veritabanı için yazılabilir klasör bulunamadı.");
    }

    private static bool TryPrepareDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            Directory.CreateDirectory(path);
            // Creating the folder does not prove write access, so a small file is written and
            // deleted. Any exception, such as denied access, makes this candidate fail.
            var testFile = Path.Combine(path, ".write-test");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryMigrateLegacyDatabase(string legacyDirectory, string newDirectory)
    {
        // If a target database already exists, only a timestamped backup copy of it is made and
        // the legacy file is not copied over it. A failure is wrapped in InvalidOperationException
        // only while the target file is still missing; otherwise the original exception propagates
        // unchanged.
        try
        {
            if (string.IsNullOrWhiteSpace(legacyDirectory) || string.IsNullOrWhiteSpace(newDirectory) || !Directory.Exists(legacyDirectory)) return;
            var legacyDb = Path.Combine(legacyDirectory, "quatevel.db");
            if (!File.Exists(legacyDb)) return;

            Directory.CreateDirectory(newDirectory);
            var targetDb = Path.Combine(newDirectory, "quatevel.db");
            if (File.Exists(targetDb))
            {
                var backup = Path.Combine(newDirectory, $"quatevel-existing-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
                File.Copy(targetDb, backup, overwrite: false);
                return;
            }

            File.Copy(legacyDb, targetDb, overwrite: false);
        }
        catch (Exception ex) when (!File.Exists(Path.Combine(newDirectory, "quatevel.db")))
        {
            throw new InvalidOperationException("Eski QUATEVEL veritabanı yeni klasöre taşınamadı.", ex);
        }
    }
}
