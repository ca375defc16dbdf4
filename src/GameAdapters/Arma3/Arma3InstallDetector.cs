using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.Arma3;

/// <summary>Finds Arma 3 (AppId 107410) in the Steam libraries.</summary>
public sealed class Arma3InstallDetector : IGameInstallDetector
{
    /// <inheritdoc />
    public string GameId => "arma3";

    /// <summary>
    /// The Arma 3 installation of the first Steam library whose Arma 3 folder holds arma3battleye.exe (the
    /// BattlEye start executable); null when none does.
    /// </summary>
    public Task<GameInstallation?> DetectAsync(CancellationToken ct) =>
        Task.Run(() => SteamLibrary.FindGameInstallation(GameId, Arma3SteamworksSession.AppId, "arma3battleye.exe"), ct);
}
