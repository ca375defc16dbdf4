using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Persists the latest <see cref="ServerVisitSnapshot"/> per server id in visits.json in the data
/// directory, so the next visit can show what changed.
/// </summary>
public sealed class ServerVisitSnapshotStore
{
    private readonly string _path = JsonFile.InDataDirectory("visits.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The last snapshot recorded for the server, or null.</summary>
    public async Task<ServerVisitSnapshot?> GetAsync(string serverId, CancellationToken ct = default) =>
        (await ReadAsync(ct)).GetValueOrDefault(serverId);

    /// <summary>Stores the snapshot, replacing the previous one of the same server.</summary>
    public async Task RecordAsync(ServerVisitSnapshot snapshot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var visits = await ReadAsync(ct);
            visits[snapshot.ServerId] = snapshot;
            await JsonFile.WriteAsync(_path, visits, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, ServerVisitSnapshot>> ReadAsync(CancellationToken ct) =>
        new(await JsonFile.ReadAsync<Dictionary<string, ServerVisitSnapshot>>(_path, ct) ?? [], StringComparer.Ordinal);
}
