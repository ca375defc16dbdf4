using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.DayZ;

/// <summary>Finds DayZ (AppId 221100) in the Steam libraries.</summary>
public sealed class DayZInstallDetector : IGameInstallDetector
{
    /// <inheritdoc />
    public string GameId => "dayz";

    /// <summary>
    /// The DayZ installation of the first Steam library whose DayZ folder holds DayZ_BE.exe (the BattlEye start
    /// executable); null when none does.
    /// </summary>
    public Task<GameInstallation?> DetectAsync(CancellationToken ct) =>
        Task.Run(() => SteamLibrary.FindGameInstallation(GameId, DayZSteamworksSession.AppId, "DayZ_BE.exe"), ct);
}
