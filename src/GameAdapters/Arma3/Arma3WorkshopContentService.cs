namespace Launcher.GameAdapters.Arma3;

/// <summary>Arma 3's Steam Workshop content (AppId 107410).</summary>
/// <param name="currentOwnerSwitch">
/// Whether the current user may use Arma 3's Workshop content, asked in addition to Steam's ownership answer
/// before a download; it can only withhold access. Null (what the launcher passes) means Steam's answer alone.
/// </param>
/// <param name="requireRealStarter">
/// When true, preparing content requires the real game starter, arma3_x64.exe, in the Arma 3 folder and refuses
/// otherwise; plans are built the same either way.
/// </param>
public sealed class Arma3WorkshopContentService(Func<bool>? currentOwnerSwitch, bool requireRealStarter = false)
    : SteamWorkshopContentService("arma3", "Arma 3", Arma3SteamworksSession.AppId, currentOwnerSwitch,
        requireRealStarter ? "arma3_x64.exe" : null);
