using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>The user's launcher settings; properties missing from the saved file keep these defaults.</summary>
public sealed record LauncherSettings
{
    public string PlayerName { get; init; } = "";
    public string? ProfilesPath { get; init; }
    public bool SkipIntro { get; init; } = true;
    public bool NoSplash { get; init; } = true;
    public bool NoPause { get; init; }
    public bool Windowed { get; init; }
    public bool DoLogs { get; init; }
    public bool SkipMissingModChecks { get; init; }
    public bool SkipExternalLanguageModChecks { get; init; }
    public bool RequestServerSideAmmoPenetration { get; init; }
    public bool DiscordPresenceEnabled { get; init; } = true;
    public bool WorkshopPreparationRequired { get; init; } = true;

    /// <summary>The id of the announcement the user closed, so it stays hidden.</summary>
    public string? DismissedAnnouncementId { get; init; }

    public DayZUserLaunchOptions ToDayZLaunchOptions() =>
        new(PlayerName, ProfilesPath, SkipIntro, NoSplash, NoPause, Windowed, DoLogs);

    public Arma3UserLaunchOptions ToArma3LaunchOptions() =>
        new(SkipIntro, NoSplash, NoPause, Windowed);
}
