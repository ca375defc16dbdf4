namespace Launcher.Infrastructure;

/// <summary>
/// Persists recently joined servers in recent.json in the data directory: newest first, each id
/// once (ordinal), at most <see cref="MaxCount"/>.
/// </summary>
public sealed class RecentServersStore
{
    private const int MaxCount = 20;
    private readonly string _path = JsonFile.InDataDirectory("recent.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Loads the recent ids, newest first; a missing or invalid file gives an empty list.</summary>
    public async Task<List<string>> LoadAsync(CancellationToken ct = default) =>
        Normalize(await JsonFile.ReadAsync<List<string>>(_path, ct) ?? []);

    /// <summary>Replaces the saved list (given newest first). The ids are copied before the first await.</summary>
    public async Task SaveAsync(IEnumerable<string> serverIds, CancellationToken ct = default)
    {
        var ids = Normalize(serverIds);
        await _gate.WaitAsync(ct);
        try
        {
            await JsonFile.WriteAsync(_path, ids, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Moves the server to the front of the saved list, dropping the oldest beyond the limit.</summary>
    public async Task AddAsync(string serverId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var ids = await LoadAsync(ct);
            ids.Insert(0, serverId);
            await JsonFile.WriteAsync(_path, Normalize(ids), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static List<string> Normalize(IEnumerable<string> ids) =>
        ids.Distinct(StringComparer.Ordinal).Take(MaxCount).ToList();
}
