namespace Launcher.Infrastructure;

/// <summary>
/// Describes the game the launcher runs for. This is a combined build: both games ship in one
/// executable and the user picks one at runtime; until then <see cref="Current"/> is DayZ.
/// </summary>
public sealed class LauncherProductProfile
{
    private static readonly LauncherProductProfile DayZ = new("dayz", "DayZ", "dayzplatform");
    private static readonly LauncherProductProfile Arma3 = new("arma3", "Arma 3", "arma3platform");
    private static volatile LauncherProductProfile? _selected;

    private LauncherProductProfile(string gameId, string gameDisplayName, string protocolScheme)
    {
        GameId = gameId;
        GameDisplayName = gameDisplayName;
        ProtocolScheme = protocolScheme;
    }

    /// <summary>Always true: this build contains both games and starts with the game picker.</summary>
    public static bool IsCombinedRuntime => true;

    /// <summary>True once <see cref="SelectRuntimeGame"/> has chosen a game for this process.</summary>
    public static bool HasRuntimeGameSelection => _selected is not null;

    /// <summary>The selected game's profile, or DayZ before any selection.</summary>
    public static LauncherProductProfile Current => _selected ?? DayZ;

    /// <summary>"TALDANO Launcher", followed by " — " and the game name once a game is selected.</summary>
    public static string ProcessTitle =>
        _selected is { } selected ? "TALDANO Launcher — " + selected.GameDisplayName : "TALDANO Launcher";

    /// <summary>Selects the game for the rest of the process: "dayz" or "arma3".</summary>
    /// <exception cref="ArgumentException">The id is not one of the two games.</exception>
    public static void SelectRuntimeGame(string gameId) =>
        _selected = gameId switch
        {
            "dayz" => DayZ,
            "arma3" => Arma3,
            _ => throw new ArgumentException($"Unknown game '{gameId}'.", nameof(gameId)),
        };

    /// <summary>"dayz" or "arma3".</summary>
    public string GameId { get; }

    /// <summary>"DayZ" or "Arma 3".</summary>
    public string GameDisplayName { get; }

    /// <summary>The deep-link scheme of this game: "dayzplatform" or "arma3platform".</summary>
    public string ProtocolScheme { get; }

    public string ProductName => "TALDANO Launcher";

    /// <summary>Keys the single-instance check, one per game (e.g. "taldano-launcher-dayz").</summary>
    public string ApplicationId => "taldano-launcher-" + GameId;

    public bool IsArma3 => GameId == "arma3";

    /// <summary>Always false: a combined build is never limited to one game.</summary>
    public bool IsIsolatedGameBuild => false;

    /// <summary>
    /// The launcher's data folder (LocalApplicationData/TALDANO Launcher), created on access. It is
    /// shared by both games, so favourites and settings are the same whichever game is chosen.
    /// </summary>
    public string DataDirectory
    {
        get
        {
            var path = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create),
                ProductName);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Strips surrounding whitespace and quotes from a command-line argument; whether it is a
    /// launch link is left to <see cref="DeepLinkParser"/>.
    /// </summary>
    public string NormalizeExternalLaunchUri(string arg) => arg.Trim().Trim('"', '\'').Trim();
}
