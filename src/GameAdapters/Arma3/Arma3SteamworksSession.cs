namespace Launcher.GameAdapters.Arma3;

/// <summary>The Steam client connection for Arma 3 (AppId 107410).</summary>
public sealed class Arma3SteamworksSession() : SteamworksSession(AppId, "Arma 3")
{
    /// <summary>Arma 3's Steam AppId.</summary>
    public const uint AppId = 107410;

    /// <inheritdoc cref="SteamworksSession.TryCheckOwnership"/>
    public bool TryCheckArma3Ownership(out bool ownsGame, out string? error) => TryCheckOwnership(out ownsGame, out error);
}
