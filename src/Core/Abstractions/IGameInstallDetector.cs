using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

/// <summary>Finds the local install of one game.</summary>
public interface IGameInstallDetector
{
    /// <summary>"dayz" or "arma3".</summary>
    string GameId { get; }

    /// <summary>Returns the install, or null when none was found.</summary>
    Task<GameInstallation?> DetectAsync(CancellationToken ct);
}
