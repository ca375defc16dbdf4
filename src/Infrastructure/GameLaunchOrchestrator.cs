using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Core.Security;

namespace Launcher.Infrastructure;

/// <summary>The started game.</summary>
public sealed record LaunchResult(ProcessLaunchSession Process);

/// <summary>
/// Joins a server: takes its launch manifest, checks that this session may launch the game,
/// finds the game's install, gets the mods' folders, builds the command line with the game's
/// adapter and starts the game. Adapters, Workshop services and install detectors are picked by
/// the manifest's game id. Every failure throws an exception whose message the page shows.
/// </summary>
public sealed class GameLaunchOrchestrator(
    PlatformApiClient api,
    LaunchManifestVerifier verifier,
    IReadOnlyList<IGameLaunchAdapter> adapters,
    SafeProcessLauncher launcher,
    FileDiagnosticLogger logger,
    IReadOnlyList<IWorkshopContentService> workshops,
    IReadOnlyList<IGameInstallDetector> detectors,
    Func<bool> workshopPreparationRequired,
    LauncherAccessPolicy accessPolicy)
{
    /// <summary>
    /// Launches a server listed by the platform API from the manifest the API issues for it;
    /// a missing manifest or one that fails verification stops the join.
    /// </summary>
    public async Task<LaunchResult> LaunchServerAsync(string serverId, bool prepareWorkshop,
        IProgress<WorkshopDownloadProgress> progress, CancellationToken ct = default)
    {
        var manifest = await api.GetLaunchManifestAsync(serverId, ct)
            ?? throw new InvalidOperationException("Server did not return a launch manifest.");
        var verification = verifier.Verify(manifest);
        if (!verification.Ok)
        {
            logger.Warn($"Launch manifest for {serverId} rejected: {verification.Reason}");
            throw new InvalidOperationException("DZC could not verify this server's join data.");
        }
        return await LaunchAsync(manifest, prepareWorkshop, progress, ct);
    }

    /// <summary>Launches a server found by direct query, with the mods read from the server.</summary>
    public Task<LaunchResult> LaunchDiscoveredServerAsync(ServerSummary server, IReadOnlyList<ModReference> mods,
        bool prepareWorkshop, IProgress<WorkshopDownloadProgress> progress, CancellationToken ct = default) =>
        LaunchAsync(LaunchManifest.ForSteamServer(server, mods), prepareWorkshop, progress, ct);

    /// <summary>
    /// With <paramref name="prepareWorkshop"/> and the Workshop-preparation setting on, missing or
    /// outdated mods are downloaded first; otherwise every mod must already be installed.
    /// </summary>
    private async Task<LaunchResult> LaunchAsync(LaunchManifest manifest, bool prepareWorkshop,
        IProgress<WorkshopDownloadProgress> progress, CancellationToken ct)
    {
        var gameId = manifest.GameId;
        if (accessPolicy.GetAccessBlockReason(gameId) is { } blockReason)
            throw new InvalidOperationException(blockReason);

        var gameName = string.Equals(gameId, "arma3", StringComparison.OrdinalIgnoreCase) ? "Arma 3" : "DayZ";
        var adapter = ForGame(adapters, a => a.GameId, gameId, gameName);
        var detector = ForGame(detectors, d => d.GameId, gameId, gameName);
        var workshop = ForGame(workshops, w => w.GameId, gameId, gameName);

        var install = await detector.DetectAsync(ct)
            ?? throw new InvalidOperationException($"{gameName} with BattlEye was not found in any Steam library.");

        var mods = manifest.Fields.Mods;
        IReadOnlyList<string> modDirectories = [];
        if (mods.Count > 0 && prepareWorkshop && workshopPreparationRequired())
        {
            modDirectories = await workshop.PrepareAsync(mods, progress, ct);
        }
        else if (mods.Count > 0)
        {
            var plan = await workshop.BuildPlanAsync(mods, ct);
            var missing = plan.Items.Where(item => item.State != WorkshopModPlanState.Installed || item.LocalPath is null).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("Required mods are missing: " + string.Join(", ", missing.Select(item => item.Name)) + ".");
            modDirectories = plan.Items.OrderBy(item => item.LoadOrder).Select(item => item.LocalPath!).ToList();
        }

        var command = adapter.BuildCommand(manifest, install, modDirectories);
        logger.Info($"Launching {gameName} for {manifest.ServerId} with {modDirectories.Count} mod(s).");
        return new LaunchResult(launcher.Start(command));
    }

    private static T ForGame<T>(IReadOnlyList<T> items, Func<T, string> gameIdOf, string gameId, string gameName) where T : class =>
        items.FirstOrDefault(item => string.Equals(gameIdOf(item), gameId, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"This launcher cannot start {gameName}.");
}
