/*
 * Keeps a remembered login on disk as an indented JSON file in a QUATEVEL folder under local
 * application data, storing only the user id and username. Reading turns any error into null,
 * saving overwrites the file, and clearing deletes it.
 */
using System.Text.Json;

namespace QuateVel.App.Services;

public sealed class SessionService
{
    /// <summary>
    /// Recomputed on every access, and it creates the folder each time, so a write never finds the
    /// folder missing.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(appData, "QUATEVEL");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "session.json");
        }
    }

    public async Task<RememberedSession?> GetRememberedSessionAsync()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(FilePath);
            // A whitespace-only file gives null instead of a deserialization error.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<RememberedSession>(json);
        }
        catch
        {
            return null;
        }
    }

    public async Task SetRememberedUserAsync(AuthenticatedUser user)
    {
        var json = JsonSerializer.Serialize(new RememberedSession(user.Id, user.KullaniciAdi), new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(FilePath, json);
    }

    public Task ClearRememberedUserAsync()
    {
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }

        return Task.CompletedTask;
    }
}

public sealed record RememberedSession(long RememberedUserId, string Username);
