namespace Launcher.GameAdapters.DayZ;

/// <summary>The Steam client connection for DayZ (AppId 221100).</summary>
public sealed class DayZSteamworksSession() : SteamworksSession(AppId, "DayZ")
{
    /// <summary>DayZ's Steam AppId.</summary>
    public const uint AppId = 221100;

    /// <inheritdoc cref="SteamworksSession.TryCheckOwnership"/>
    public bool TryCheckDayZOwnership(out bool ownsGame, out string? error) => TryCheckOwnership(out ownsGame, out error);
}
