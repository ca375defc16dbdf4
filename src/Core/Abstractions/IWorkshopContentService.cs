using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

/// <summary>Steam Workshop content of one game: planning, downloading, listing and removing mods.</summary>
public interface IWorkshopContentService : IDisposable
{
    /// <summary>"dayz" or "arma3".</summary>
    string GameId { get; }

    /// <summary>Works out what each mod needs (nothing, download, update, unsupported) and the free disk space.</summary>
    Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> mods, CancellationToken ct);

    /// <summary>
    /// Downloads missing or outdated items through Steam and returns the mods' local folders in
    /// load order.
    /// </summary>
    Task<IReadOnlyList<string>> PrepareAsync(
        IReadOnlyList<ModReference> mods,
        IProgress<WorkshopDownloadProgress>? progress,
        CancellationToken ct);

    /// <summary>The Workshop items of this game found on disk.</summary>
    Task<IReadOnlyList<InstalledWorkshopMod>> ListInstalledAsync(CancellationToken ct);

    /// <summary>Removes the given Workshop items from disk.</summary>
    Task RemoveAsync(IReadOnlyList<string> workshopIds, CancellationToken ct);
}
