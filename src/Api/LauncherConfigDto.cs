namespace Launcher.Api;

/// <summary>The launcher configuration served at GET config. Missing fields stay null.</summary>
public sealed class LauncherConfigDto
{
    /// <summary>Communities whose servers are listed first; null when the platform names none.</summary>
    public List<FeaturedCommunityDto>? FeaturedCommunities { get; set; }

    /// <summary>Discord Rich Presence settings; null or disabled means presence stays off.</summary>
    public DiscordConfigDto? Discord { get; set; }

    /// <summary>A message shown in a bar above the pages; null when there is none.</summary>
    public AnnouncementDto? Announcement { get; set; }

    /// <summary>A notice about the platform's state (e.g. maintenance), not dismissible; null when none.</summary>
    public AnnouncementDto? StatusNotice { get; set; }

    /// <summary>The newest launcher version and its package; null when the platform names none.</summary>
    public LauncherUpdateDto? LauncherUpdate { get; set; }
}

/// <summary>A featured community: servers of <see cref="GameId"/> whose name matches <see cref="Pattern"/> ('*' wildcard).</summary>
public sealed class FeaturedCommunityDto
{
    public string? Name { get; set; }
    public string? GameId { get; set; }
    public string? Pattern { get; set; }
}

/// <summary>Discord Rich Presence settings from the platform.</summary>
public sealed class DiscordConfigDto
{
    public bool Enabled { get; set; }
    public string? ApplicationId { get; set; }
    public string? LargeImageKey { get; set; }
}
