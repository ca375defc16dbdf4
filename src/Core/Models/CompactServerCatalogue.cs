namespace Launcher.Core.Models;

/// <summary>
/// The mutable set of known servers, keyed by id with ordinal comparison. Every member takes one
/// lock, so a worker thread can filter while the UI thread adds or removes servers; the filtering
/// itself works on a copy taken under the lock.
/// </summary>
public sealed class CompactServerCatalogue
{
    private static readonly char[] SearchSeparators = [' ', '\t'];
    private readonly object _gate = new();
    private readonly Dictionary<string, ServerSummary> _servers;

    public CompactServerCatalogue(int capacity)
    {
        _servers = new Dictionary<string, ServerSummary>(capacity, StringComparer.Ordinal);
    }

    public int Count
    {
        get { lock (_gate) return _servers.Count; }
    }

    /// <summary>A copy of every summary, taken under the lock, so later changes do not affect it.</summary>
    public IEnumerable<ServerSummary> Summaries => Snapshot();

    /// <summary>Adds the server, or replaces the entry with the same id.</summary>
    public void AddOrUpdate(ServerSummary server)
    {
        lock (_gate) _servers[server.Id] = server;
    }

    /// <summary>Removes the server with this id; false when there was none.</summary>
    public bool Remove(string id)
    {
        lock (_gate) return _servers.Remove(id);
    }

    public bool TryGet(string id, out ServerSummary? server)
    {
        lock (_gate)
        {
            if (_servers.TryGetValue(id, out var found))
            {
                server = found;
                return true;
            }
        }

        server = null;
        return false;
    }

    /// <summary>
    /// Finds a server whose endpoint host equals address (ignoring case) and whose query port
    /// equals port.
    /// </summary>
    public bool TryFindByQueryEndpoint(string address, int port, out ServerSummary? server)
    {
        server = Snapshot().FirstOrDefault(s =>
            s.Endpoint is { } endpoint
            && endpoint.QueryPort == port
            && string.Equals(endpoint.Host, address, StringComparison.OrdinalIgnoreCase));
        return server is not null;
    }

    /// <summary>Distinct non-blank regions (ignoring case), sorted ignoring case.</summary>
    public IReadOnlyList<string> GetRegions() => DistinctValues(s => s.Region);

    /// <summary>Distinct non-blank maps (ignoring case), sorted ignoring case.</summary>
    public IReadOnlyList<string> GetMaps() => DistinctValues(s => s.Map);

    /// <summary>
    /// Returns at most maxResults servers that pass the filter.
    /// <list type="bullet">
    /// <item>search (already trimmed; empty means no constraint) is split on spaces, and every word
    /// must occur, ignoring case, in the name, map or region. "chernarus eu" keeps a server on
    /// map "Chernarus" in region "EU".</item>
    /// <item>The Favorites view keeps ids in favorites. The Recent view keeps ids in recents and
    /// returns them in recents order, unsorted.</item>
    /// <item>Sorts: Players descending, Mods (ModCount) descending, Name, Map and Region ascending
    /// ignoring case; ties are broken by name, then id.</item>
    /// </list>
    /// </summary>
    public IReadOnlyList<ServerSummary> Filter(
        string search,
        IReadOnlySet<string> favorites,
        IReadOnlyList<string> recents,
        CatalogueFilter filter,
        int maxResults)
    {
        var words = search.Split(SearchSeparators, StringSplitOptions.RemoveEmptyEntries);
        bool Keep(ServerSummary s) => MatchesSearch(s, words) && Matches(s, filter);

        if (filter.View == CatalogueView.Recent)
        {
            var recentResults = new List<ServerSummary>();
            lock (_gate)
            {
                foreach (var id in recents)
                {
                    if (recentResults.Count >= maxResults) break;
                    if (_servers.TryGetValue(id, out var server) && Keep(server)) recentResults.Add(server);
                }
            }

            return recentResults;
        }

        var matches = Snapshot().Where(s =>
            (filter.View != CatalogueView.Favorites || favorites.Contains(s.Id)) && Keep(s));
        var ordered = filter.Sort switch
        {
            CatalogueSort.Name => matches.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
            CatalogueSort.Map => matches.OrderBy(s => s.Map, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
            CatalogueSort.Region => matches.OrderBy(s => s.Region, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
            CatalogueSort.Mods => matches.OrderByDescending(s => s.ModCount)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
            _ => matches.OrderByDescending(s => s.Players)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
        };
        return ordered.ThenBy(s => s.Id, StringComparer.Ordinal).Take(Math.Max(0, maxResults)).ToList();
    }

    /// <summary>Releases spare capacity left by earlier growth.</summary>
    public void TrimExcess()
    {
        lock (_gate) _servers.TrimExcess();
    }

    private ServerSummary[] Snapshot()
    {
        lock (_gate) return _servers.Values.ToArray();
    }

    private IReadOnlyList<string> DistinctValues(Func<ServerSummary, string> select) =>
        Snapshot()
            .Select(select)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static bool MatchesSearch(ServerSummary s, string[] words)
    {
        foreach (var word in words)
        {
            if (!s.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                && !s.Map.Contains(word, StringComparison.OrdinalIgnoreCase)
                && !s.Region.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static bool Matches(ServerSummary s, CatalogueFilter f) =>
        (f.Region is null || string.Equals(s.Region, f.Region, StringComparison.OrdinalIgnoreCase))
        && (f.Map is null || string.Equals(s.Map, f.Map, StringComparison.OrdinalIgnoreCase))
        && (f.GameId is null || string.Equals(s.GameId, f.GameId, StringComparison.OrdinalIgnoreCase))
        && f.ServerType switch
        {
            CatalogueServerType.Vanilla => !s.Modded,
            CatalogueServerType.Modded => s.Modded,
            _ => true
        }
        && f.Listing switch
        {
            CatalogueListing.Official => s.Official,
            CatalogueListing.Community => !s.Official,
            _ => true
        }
        && (!f.HasPlayersOnly || s.Players > 0)
        && (!f.HasAvailableSlotsOnly || s.Players < s.MaxPlayers)
        && (!f.VerifiedOnly || s.Verified)
        && (!f.HidePassworded || !s.Passworded)
        && (!f.SecureOnly || s.Secure)
        && (!f.BattlEyeOnly || s.BattlEye)
        && (!f.FirstPersonOnly || s.FirstPerson);
}
