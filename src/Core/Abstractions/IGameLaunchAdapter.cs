using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

/// <summary>Turns a verified manifest into the command line of one game.</summary>
public interface IGameLaunchAdapter
{
    /// <summary>"dayz" or "arma3".</summary>
    string GameId { get; }

    /// <summary>Builds the start command; modDirectories are the mods' local folders in load order.</summary>
    GameLaunchCommand BuildCommand(LaunchManifest manifest, GameInstallation install, IReadOnlyList<string> modDirectories);
}
