using System.Text.Json;

namespace QuateVel.App.Services;

public sealed class SessionService
{
    private readonly string _filePath;

    public SessionService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "QUATEVEL");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "session.json");
    }

    public async Task<RememberedSession?> GetRememberedSessionAsync()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(_filePath);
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
        await File.WriteAllTextAsync(_filePath, json);
    }

    public Task ClearRememberedUserAsync()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }

        return Task.CompletedTask;
    }
}

public sealed record RememberedSession(long RememberedUserId, string Username);
