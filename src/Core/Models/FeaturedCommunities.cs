using System.Text.RegularExpressions;

namespace Launcher.Core.Models;

/// <summary>
/// One featured community from the launcher config. GameId limits it to one game (ignoring case;
/// empty means any game). Pattern is matched against server names, see <see cref="FeaturedCommunities"/>.
/// </summary>
public sealed record FeaturedCommunityDefinition(string Name, string GameId, string Pattern);

/// <summary>
/// Communities whose servers are listed first. A pattern is matched against the server name
/// ignoring case: without '*' it matches when the name contains it ("Rearmed" matches
/// "EU Rearmed #2"); with '*' it must match the whole name, each '*' standing for any run of
/// characters ("Rearmed*" matches "Rearmed PvE" but not "EU Rearmed").
/// </summary>
public sealed class FeaturedCommunities
{
    private readonly IReadOnlyList<Community> _communities;

    private FeaturedCommunities(IReadOnlyList<Community> communities)
    {
        _communities = communities;
        Names = communities.Select(c => c.Name).ToList();
    }

    /// <summary>No communities; applies until a launcher config arrives.</summary>
    public static FeaturedCommunities Default { get; } = new([]);

    /// <summary>Community names in definition order.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>Keeps the definitions whose name and pattern are not blank; null gives no communities.</summary>
    public static FeaturedCommunities From(IEnumerable<FeaturedCommunityDefinition>? definitions)
    {
        var communities = (definitions ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d.Name) && !string.IsNullOrWhiteSpace(d.Pattern))
            .Select(d => new Community(d.Name.Trim(), d.GameId.Trim(), ToMatcher(d.Pattern.Trim())))
            .ToList();
        return communities.Count == 0 ? Default : new FeaturedCommunities(communities);
    }

    /// <summary>
    /// Moves the servers that match a community (for that community's game) to the front, keeping
    /// the original order inside the promoted and the remaining groups. featuredIds holds the
    /// promoted ids, or is null when there are no communities (the items are then returned as is).
    /// favorites does not change the order: favourite servers keep their place in their group.
    /// </summary>
    public IReadOnlyList<ServerSummary> Promote(
        IReadOnlyList<ServerSummary> items,
        IReadOnlySet<string> favorites,
        out IReadOnlySet<string>? featuredIds)
    {
        if (_communities.Count == 0)
        {
            featuredIds = null;
            return items;
        }

        var promoted = new List<ServerSummary>();
        var rest = new List<ServerSummary>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var server in items)
        {
            if (_communities.Any(c => c.Matches(server)))
            {
                promoted.Add(server);
                ids.Add(server.Id);
            }
            else
            {
                rest.Add(server);
            }
        }

        featuredIds = ids;
        promoted.AddRange(rest);
        return promoted;
    }

    private static Func<string, bool> ToMatcher(string pattern)
    {
        if (!pattern.Contains('*'))
        {
            return name => name.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        }

        var regex = new Regex(
            "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        return regex.IsMatch;
    }

    private sealed record Community(string Name, string GameId, Func<string, bool> NameMatches)
    {
        public bool Matches(ServerSummary server) =>
            (GameId.Length == 0 || string.Equals(GameId, server.GameId, StringComparison.OrdinalIgnoreCase))
            && NameMatches(server.Name);
    }
}
