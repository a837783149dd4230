/*
 * Keeps each user's favorite and recently used production event types in one indented JSON file
 * under the local application data folder, keyed by the user id as text. Each public method reads
 * the whole file, changes or reads a single user's entry, writes the whole file back if it changed
 * anything, and returns a snapshot record. No data is cached between calls; only the file path is
 * kept. Normalize drops blank and repeated values from every list, and limits recent lists to five
 * items.
 */
using System.Text.Json;

namespace QuateVel.App.Services;

public sealed class ProductionEventTypePreferencesService
{
    private readonly string _filePath;

    /// <summary>
    /// The folder is created up front, so later writes do not fail because the directory is
    /// missing.
    /// </summary>
    public ProductionEventTypePreferencesService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "QUATEVEL");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "production-event-type-preferences.json");
    }

    /// <summary>
    /// Stored lists are normalized again when read, so an edited file with repeats or more than
    /// five recent items still comes back clean. Users with no entry get the shared Empty instance.
    /// </summary>
    public async Task<ProductionEventTypePreferences> GetAsync(long userId)
    {
        var store = await ReadStoreAsync();
        if (store.Users.TryGetValue(userId.ToString(), out var entry))
        {
            return new ProductionEventTypePreferences(
                Normalize(entry.Favorites),
                Normalize(entry.Recent, maxCount: 5));
        }

        return ProductionEventTypePreferences.Empty;
    }

    /// <summary>
    /// An existing match is removed by ordinal, case-sensitive comparison. A new value goes to the
    /// front. A blank eventType is dropped by Normalize, so it is never stored, but the file is
    /// still rewritten.
    /// </summary>
    public async Task<ProductionEventTypePreferences> ToggleFavoriteAsync(long userId, string eventType)
    {
        var store = await ReadStoreAsync();
        var entry = GetOrCreateEntry(store, userId);

        if (entry.Favorites.Contains(eventType, StringComparer.Ordinal))
        {
            entry.Favorites = entry.Favorites.Where(x => !string.Equals(x, eventType, StringComparison.Ordinal)).ToList();
        }
        else
        {
            entry.Favorites.Insert(0, eventType);
            entry.Favorites = Normalize(entry.Favorites);
        }

        entry.UpdatedAtUtc = DateTime.UtcNow;
        await WriteStoreAsync(store);
        return new ProductionEventTypePreferences(entry.Favorites, Normalize(entry.Recent, maxCount: 5));
    }

    public async Task<ProductionEventTypePreferences> RegisterRecentAsync(long userId, string eventType)
    {
        var store = await ReadStoreAsync();
        var entry = GetOrCreateEntry(store, userId);
        // The value is removed and then put back at the front, so it moves rather than repeats.
        // From [A,B,C,D,E], registering C gives [C,A,B,D,E], and registering F gives [F,A,B,C,D],
        // which drops E.
        entry.Recent = entry.Recent.Where(x => !string.Equals(x, eventType, StringComparison.Ordinal)).ToList();
        entry.Recent.Insert(0, eventType);
        entry.Recent = Normalize(entry.Recent, maxCount: 5);
        entry.UpdatedAtUtc = DateTime.UtcNow;
        await WriteStoreAsync(store);
        return new ProductionEventTypePreferences(Normalize(entry.Favorites), entry.Recent);
    }

    /// <summary>
    /// A missing, empty, unreadable or malformed file all give an empty store. The next write then
    /// replaces that file with a store that has only the current change.
    /// </summary>
    private async Task<PreferenceStore> ReadStoreAsync()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new PreferenceStore();
            }

            var json = await File.ReadAllTextAsync(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new PreferenceStore();
            }

            return JsonSerializer.Deserialize<PreferenceStore>(json) ?? new PreferenceStore();
        }
        catch
        {
            return new PreferenceStore();
        }
    }

    private async Task WriteStoreAsync(PreferenceStore store)
    {
        var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_filePath, json);
    }

    /// <summary>
    /// A new entry is added to the dictionary so that it is saved. The lists are reset to empty
    /// because a JSON null would otherwise leave them null.
    /// </summary>
    private static UserPreferenceEntry GetOrCreateEntry(PreferenceStore store, long userId)
    {
        var key = userId.ToString();
        if (!store.Users.TryGetValue(key, out var entry))
        {
            entry = new UserPreferenceEntry();
            store.Users[key] = entry;
        }

        entry.Favorites ??= [];
        entry.Recent ??= [];
        return entry;
    }

    /// <summary>
    /// The first occurrence of each value keeps its place. With a maxCount, the loop stops once
    /// that many values are kept. For example, ["a"," ","a","b"] becomes ["a","b"].
    /// </summary>
    private static List<string> Normalize(IEnumerable<string>? values, int? maxCount = null)
    {
        var result = new List<string>();
        if (values is null)
        {
            return result;
        }

        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value) || result.Contains(value, StringComparer.Ordinal))
            {
                continue;
            }

            result.Add(value);
            if (maxCount.HasValue && result.Count >= maxCount.Value)
            {
                break;
            }
        }

        return result;
    }

    private sealed class PreferenceStore
    {
        public Dictionary<string, UserPreferenceEntry> Users { get; set; } = [];
    }

    private sealed class UserPreferenceEntry
    {
        public List<string> Favorites { get; set; } = [];
        public List<string> Recent { get; set; } = [];
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}

public sealed record ProductionEventTypePreferences(
    IReadOnlyList<string> Favorites,
    IReadOnlyList<string> Recent)
{
    public static ProductionEventTypePreferences Empty { get; } = new(Array.Empty<string>(), Array.Empty<string>());
}
