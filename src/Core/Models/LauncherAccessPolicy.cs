namespace Launcher.Core.Models;

/// <summary>
/// Which games this session may join. Full allows every game; browse-only mode, used after the
/// Steam ownership check failed, allows none and says why.
/// </summary>
public sealed class LauncherAccessPolicy
{
    private readonly string? _blockReason;

    private LauncherAccessPolicy(string? blockReason)
    {
        _blockReason = blockReason;
    }

    public static LauncherAccessPolicy Full { get; } = new(null);

    /// <summary>
    /// Blocks joining every game. gameId is the game whose ownership was not confirmed; "dayz" and
    /// "arma3" (ignoring case) are shown as "DayZ" and "Arma 3", other ids as given.
    /// </summary>
    public static LauncherAccessPolicy BrowseOnlyFor(string gameId)
    {
        var displayName = gameId.ToLowerInvariant() switch
        {
            "dayz" => "DayZ",
            "arma3" => "Arma 3",
            _ => gameId
        };
        return new LauncherAccessPolicy(
            $"Browsing only: Steam did not confirm that this account owns {displayName}. Joining is disabled for this session.");
    }

    public bool CanAccessGame(string gameId) => GetAccessBlockReason(gameId) is null;

    /// <summary>Null when joining gameId is allowed; otherwise the text shown to the user.</summary>
    public string? GetAccessBlockReason(string gameId) => _blockReason;
}
