using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// Builds the DayZ command line: the BattlEye starter from the install, run in the install
/// folder, with the server's address and port, the player name, the profiles folder when set,
/// the mods' folders in load order and the user's switches. The options are read at each call,
/// so a launch uses the settings in force then.
/// </summary>
public sealed class DayZLaunchAdapter(Func<DayZUserLaunchOptions> optionsProvider) : IGameLaunchAdapter
{
    public string GameId => "dayz";

    /// <summary>Throws <see cref="InvalidOperationException"/> when no player name is set.</summary>
    public GameLaunchCommand BuildCommand(LaunchManifest manifest, GameInstallation install, IReadOnlyList<string> modDirectories)
    {
        var options = optionsProvider();
        var playerName = options.PlayerName?.Trim();
        if (string.IsNullOrEmpty(playerName))
            throw new InvalidOperationException("Set your player name in Settings before joining DayZ.");

        List<string> arguments =
        [
            $"-connect={manifest.Fields.Address}",
            $"-port={manifest.Fields.Port}",
            $"-name={playerName}",
        ];
        if (!string.IsNullOrWhiteSpace(options.ProfilesPath)) arguments.Add($"-profiles={options.ProfilesPath}");
        if (modDirectories.Count > 0) arguments.Add("-mod=" + string.Join(';', modDirectories));
        if (options.SkipIntro) arguments.Add("-skipIntro");
        if (options.NoSplash) arguments.Add("-nosplash");
        if (options.NoPause) arguments.Add("-noPause");
        if (options.Windowed) arguments.Add("-window");
        if (options.DoLogs) arguments.Add("-doLogs");
        return new GameLaunchCommand(install.ExecutablePath, arguments, install.InstallPath);
    }
}
