namespace Launcher.Infrastructure;

/// <summary>
/// Parses launch links of the form "dayzplatform://server/&lt;id&gt;" or
/// "arma3platform://server/&lt;id&gt;". Scheme and "server" are case-insensitive, one trailing slash is
/// allowed, and the id is a single non-empty, URL-encoded path segment.
/// </summary>
public static class DeepLinkParser
{
    private static readonly string[] Schemes = ["dayzplatform", "arma3platform"];

    /// <summary>
    /// Returns the canonical form "&lt;scheme&gt;://server/&lt;id&gt;" (lower-case scheme, id
    /// re-encoded, no trailing slash) of a valid launch link; false for anything else.
    /// </summary>
    public static bool TryNormalizeLaunchUri(string? input, out string? uri)
    {
        uri = TryParse(input, out var scheme, out var serverId)
            ? $"{scheme}://server/{Uri.EscapeDataString(serverId)}"
            : null;
        return uri is not null;
    }

    /// <summary>Returns the decoded server id of a valid launch link.</summary>
    public static bool TryParseServerId(string uri, out string serverId) => TryParse(uri, out _, out serverId);

    private static bool TryParse(string? input, out string scheme, out string serverId)
    {
        scheme = "";
        serverId = "";
        var text = input?.Trim();
        var separator = text?.IndexOf("://", StringComparison.Ordinal) ?? -1;
        if (text is null || separator < 0)
        {
            return false;
        }

        var candidate = text[..separator].ToLowerInvariant();
        var path = text[(separator + 3)..];
        if (!Schemes.Contains(candidate) || !path.StartsWith("server/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segment = path["server/".Length..];
        if (segment.EndsWith('/'))
        {
            segment = segment[..^1];
        }

        var id = Uri.UnescapeDataString(segment);
        if (segment.Contains('/') || string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        scheme = candidate;
        serverId = id;
        return true;
    }
}
