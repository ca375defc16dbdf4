using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>When a Workshop mod was last used, and on which server.</summary>
public sealed record WorkshopUsageEntry(DateTimeOffset LastUsedAt, string ServerName);

/// <summary>Persists the last use of each Workshop mod in workshop-usage.json in the data directory.</summary>
public sealed class WorkshopUsageStore
{
    private readonly string _path = JsonFile.InDataDirectory("workshop-usage.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Records now as the last use of each mod, on the named server.</summary>
    public async Task RecordUseAsync(IReadOnlyList<ModReference> mods, string serverName, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var usage = await ReadAsync(ct);
            var entry = new WorkshopUsageEntry(DateTimeOffset.UtcNow, serverName);
            foreach (var mod in mods)
            {
                usage[mod.WorkshopId] = entry;
            }

            await JsonFile.WriteAsync(_path, usage, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Loads the usage per Workshop id; a missing or invalid file gives an empty map.</summary>
    public async Task<IReadOnlyDictionary<string, WorkshopUsageEntry>> LoadAsync(CancellationToken ct = default) =>
        await ReadAsync(ct);

    private async Task<Dictionary<string, WorkshopUsageEntry>> ReadAsync(CancellationToken ct) =>
        new(await JsonFile.ReadAsync<Dictionary<string, WorkshopUsageEntry>>(_path, ct) ?? [], StringComparer.Ordinal);
}
