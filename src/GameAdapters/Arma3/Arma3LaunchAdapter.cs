using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Builds the Arma 3 command line: the BattlEye starter from the install, run in the install
/// folder, with the server's address and port, the one-time password held by
/// <see cref="Arma3LocalLaunchSecrets"/> for the server, the mods' folders in load order and the
/// user's switches. Options come from the provider given to the constructor, else from
/// <see cref="DefaultUserOptionsProvider"/>, and are read at each call.
/// </summary>
public sealed class Arma3LaunchAdapter(Func<Arma3UserLaunchOptions>? optionsProvider = null) : IGameLaunchAdapter
{
    /// <summary>Options for adapters built without a provider; the app points it at the saved settings.</summary>
    public static Func<Arma3UserLaunchOptions> DefaultUserOptionsProvider { get; set; } = () => new(true, true, false, false);

    public string GameId => "arma3";

    public GameLaunchCommand BuildCommand(LaunchManifest manifest, GameInstallation install, IReadOnlyList<string> modDirectories)
    {
        var options = (optionsProvider ?? DefaultUserOptionsProvider)();
        List<string> arguments = [$"-connect={manifest.Fields.Address}", $"-port={manifest.Fields.Port}"];
        if (Arma3LocalLaunchSecrets.GetServerPassword(manifest.ServerId) is { } password) arguments.Add($"-password={password}");
        if (modDirectories.Count > 0) arguments.Add("-mod=" + string.Join(';', modDirectories));
        if (options.SkipIntro) arguments.Add("-skipIntro");
        if (options.NoSplash) arguments.Add("-noSplash");
        if (options.NoPause) arguments.Add("-noPause");
        if (options.Windowed) arguments.Add("-window");
        return new GameLaunchCommand(install.ExecutablePath, arguments, install.InstallPath);
    }
}
