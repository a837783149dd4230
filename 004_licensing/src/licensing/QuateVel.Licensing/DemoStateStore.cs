/*
 * Loads the demo state from its JSON file. When the file is absent, unreadable or holds JSON null,
 * it creates a new state starting now, signs it and saves it. SaveAsync re-signs the state before
 * every write, so callers can change fields and save without signing them themselves.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuateVel.Licensing;

internal sealed class DemoStateStore
{
    public async Task<DemoState> LoadOrCreateAsync(string machineId)
    {
        string stateFilePath = LicensePaths.DemoStateFilePath;
        if (File.Exists(stateFilePath))
        {
            try
            {
                await using FileStream stream = File.OpenRead(stateFilePath);
                DemoState? state = await JsonSerializer.DeserializeAsync<DemoState>(stream, LicenseJson.Options);
                // The signature of a loaded state is not checked here; BuildDemoStatusAsync in
                // LicenseManager verifies it.
                if (state is not null)
                    return state;
            }
            catch (Exception ex)
            {
                LicenseLogger.Write($"Demo durumu okunamadı: {ex.Message}");
            }
        }

        DemoState created = new()
        {
            FirstRunUtc = DateTime.UtcNow,
            LastSeenUtc = DateTime.UtcNow,
            MachineId = machineId
        };

        created.Signature = LicenseCryptoService.SignDemoState(created);
        await SaveAsync(created);
        return created;
    }

    public async Task SaveAsync(DemoState state)
    {
        state.Signature = LicenseCryptoService.SignDemoState(state);
        await File.WriteAllTextAsync(
            LicensePaths.DemoStateFilePath,
            JsonSerializer.Serialize(state, LicenseJson.Options));
    }
}
