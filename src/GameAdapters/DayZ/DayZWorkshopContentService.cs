namespace Launcher.GameAdapters.DayZ;

/// <summary>DayZ's Steam Workshop content (AppId 221100).</summary>
/// <param name="currentOwnerSwitch">
/// Whether the current user may use DayZ's Workshop content, asked in addition to Steam's ownership answer before
/// a download; it can only withhold access. Null (what the launcher passes) means Steam's answer alone.
/// </param>
public sealed class DayZWorkshopContentService(Func<bool>? currentOwnerSwitch)
    : SteamWorkshopContentService("dayz", "DayZ", DayZSteamworksSession.AppId, currentOwnerSwitch, requiredStarter: null);
