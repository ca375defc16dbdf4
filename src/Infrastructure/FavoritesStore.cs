namespace Launcher.Infrastructure;

/// <summary>Persists the ids of favourite servers in favorites.json in the data directory.</summary>
public sealed class FavoritesStore
{
    private readonly string _path = JsonFile.InDataDirectory("favorites.json");

    /// <summary>Loads the favourite ids (ordinal comparison); a missing or invalid file gives an empty set.</summary>
    public async Task<HashSet<string>> LoadAsync(CancellationToken ct = default) =>
        new(await JsonFile.ReadAsync<List<string>>(_path, ct) ?? [], StringComparer.Ordinal);

    /// <summary>Replaces the saved favourites. The ids are copied before the first await.</summary>
    public Task SaveAsync(IEnumerable<string> serverIds, CancellationToken ct = default) =>
        JsonFile.WriteAsync(_path, serverIds.Distinct(StringComparer.Ordinal).ToList(), ct);
}
