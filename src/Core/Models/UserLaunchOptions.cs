namespace Launcher.Core.Models;

/// <summary>The user's DayZ start options; null PlayerName or ProfilesPath leaves the game default.</summary>
public sealed record DayZUserLaunchOptions(
    string? PlayerName,
    string? ProfilesPath,
    bool SkipIntro,
    bool NoSplash,
    bool NoPause,
    bool Windowed,
    bool DoLogs);

/// <summary>The user's Arma 3 start options.</summary>
public sealed record Arma3UserLaunchOptions(bool SkipIntro, bool NoSplash, bool NoPause, bool Windowed);
