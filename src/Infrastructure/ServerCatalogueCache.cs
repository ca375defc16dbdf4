using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>The cached catalogue and the time it was saved (null when there was no cache).</summary>
public sealed record CompactCatalogueSnapshot(CompactServerCatalogue Catalogue, DateTimeOffset? SavedAt);

/// <summary>
/// Keeps the last synced server catalogue in servers-cache.json in the data directory, so the list
/// shows at once on the next start.
/// </summary>
public sealed class ServerCatalogueCache
{
    private const string FileName = "servers-cache.json";
    private readonly string _path = JsonFile.InDataDirectory(FileName);

    /// <summary>Loads the cache; a missing or invalid file gives an empty catalogue with a null SavedAt.</summary>
    public async Task<CompactCatalogueSnapshot> LoadCompactAsync(CancellationToken ct)
    {
        var file = await JsonFile.ReadAsync<CacheFile>(_path, ct);
        var servers = file?.Servers ?? [];
        var catalogue = new CompactServerCatalogue(servers.Count);
        foreach (var server in servers)
        {
            catalogue.AddOrUpdate(server);
        }

        return new CompactCatalogueSnapshot(catalogue, file?.SavedAt);
    }

    /// <summary>
    /// Saves the catalogue with the current time. The servers are copied before the first await, so
    /// the caller may keep changing the catalogue; the file is replaced atomically.
    /// </summary>
    public Task SaveAsync(CompactServerCatalogue catalogue, CancellationToken ct)
    {
        var file = new CacheFile(DateTimeOffset.UtcNow, catalogue.Summaries.ToList());
        return JsonFile.WriteAsync(_path, file, ct);
    }

    /// <summary>Deletes temp files left by saves that were interrupted (e.g. by a crash).</summary>
    public void CleanupLeftoverFiles()
    {
        try
        {
            foreach (var temp in Directory.GetFiles(Path.GetDirectoryName(_path)!, FileName + ".*.tmp"))
            {
                File.Delete(temp);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record CacheFile(DateTimeOffset SavedAt, List<ServerSummary> Servers);
}
