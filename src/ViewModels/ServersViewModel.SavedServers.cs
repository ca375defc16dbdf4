/*
 * Refreshes saved favourite and recent servers that are missing from the catalogue, and defines
 * the small row and query types the server list uses. RestoreMissingSavedServersAsync takes the saved ids
 * that are not in _catalogue. Steam-format ids are matched by query endpoint and migrated, or
 * filled from the caller's fallbacks. All other ids go to _api.GetServerAsync, at most four at a
 * time, and each result is migrated if its id changed and then stored. The preflight and Workshop
 * row classes copy their model once and map its state to a glyph and status text.
 */
using System.Linq;
using System.Threading;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;

namespace Launcher.Desktop.ViewModels;

/// <summary>Zakładka Servers – lista (wiele pozycji naraz), launch pojedynczego pozycji lub wszystkich.</summary>
public partial class ServersViewModel : ViewModelBase, IDisposable
{
    private async Task RestoreMissingSavedServersAsync(IReadOnlyDictionary<string, ServerSummary> fallbacks, CancellationToken ct = default)
    {
        // Favourites come before recents, and duplicates are removed by exact ordinal match. An id
        // is kept only if no catalogue summary has it, so each id scans every summary.
        List<string> uniqueIds = [.._favoriteIds.Concat(_recentIds).Distinct(StringComparer.Ordinal).Where(id => _catalogue.Summaries.All(server => !string.Equals(server.Id, id, StringComparison.Ordinal)))];
        // Every saved id is already listed, so nothing is queried.
        if (uniqueIds.Count == 0)
        {
            return;
        }

        List<string> apiIds = new(uniqueIds.Count);
        foreach (string id in uniqueIds)
        {
            // Ids that do not parse as Steam ids are batched for the status query below.
            if (!DayZSteamServerBrowser.TryParseSteamId(id, out string address, out int port))
            {
                apiIds.Add(id);
                continue;
            }

            // An endpoint match moves the saved entry onto the catalogue's id, and that server is
            // not queried.
            if (_catalogue.TryFindByQueryEndpoint(address, port, out ServerSummary? endpointMatch) && endpointMatch is not null)
            {
                await MigrateSavedServerIdAsync(id, endpointMatch.Id);
                continue;
            }

            // If there is no endpoint match and no fallback, the id is skipped and no summary is
            // added for it.
            if (fallbacks.TryGetValue(id, out ServerSummary? fallback))
            {
                _catalogue.AddOrUpdate(fallback);
            }
        }

        if (apiIds.Count == 0)
        {
            return;
        }

        using SemaphoreSlim gate = new(4);
        (string Id, ServerSummary? Server)[] refreshed = await Task.WhenAll(apiIds.Select(async id =>
        {
            // Waiting on the semaphore caps concurrent status calls at four. If ct is cancelled
            // here, Task.WhenAll fails with that cancellation.
            await gate.WaitAsync(ct);
            try
            {
                return (Id: id, Server: await _api.GetServerAsync(id, ct));
            }
            finally
            {
                // The slot is released in finally, so a throwing status call does not block the
                // remaining ids.
                gate.Release();
            }
        }));
        // Task.WhenAll keeps input order, so migrations run one after another in apiIds order,
        // after all queries finish.
        foreach ((string id, ServerSummary? server) in refreshed)
        {
            // Status może zwrócić inne id niż zapisane: przenosimy zapisany wpis na id serwera.
            if (server is not null && server.Id != id)
            {
                await MigrateSavedServerIdAsync(id, server.Id);
            }

            // A null result adds nothing and leaves the saved id unchanged.
            if (server is not null)
            {
                _catalogue.AddOrUpdate(server);
            }
        }
    }
}

/// <summary>Klucz cache filtracji – searchNorm/filter/favs/recents – wartość-tożsamość dla FilteredServers().</summary>
internal readonly record struct CatalogueFilterQuery(
    string Search,
    HashSet<string> Favorites,
    List<string> Recents,
    CatalogueFilter Filter,
    FeaturedCommunities? Featured = null);

/// <summary>Wynik filtracji: items + zbiór Featured ids (do markowania wierszy "★" bez Contains per element).</summary>
internal sealed record FilteredServers(
    IReadOnlyList<ServerSummary> Items,
    IReadOnlySet<string>? FeaturedIds);

/// <summary>Fallbacki dla RestoreMissingSavedServersAsync.</summary>
internal static class SavedServerFallbacks
{
    /// <summary>Puste dict – wspólna instancja dla call-site'ów, co nie chcą alokować per-refresh.</summary>
    public static readonly Dictionary<string, ServerSummary> Empty = new(StringComparer.Ordinal);
}

/// <summary>Wiersz listy preflightu – jedno sprawdzenie gotowości uruchomienia.</summary>
public sealed class PreflightCheckRowViewModel
{
    /// <summary>
    /// Label, Detail and State are copied once, so the row does not follow later changes to check.
    /// </summary>
    public PreflightCheckRowViewModel(PreflightCheck check)
    {
        Label = check.Label;
        Detail = check.Detail;
        State = check.State;
    }

    /// <summary>Nazwa sprawdzenia – co sprawdzamy (np. Client EXE).</summary>
    public string Label { get; }

    /// <summary>Wyjaśnienie – dlaczego taka ocena.</summary>
    public string Detail { get; }

    /// <summary>Stan sprawdzenia.</summary>
    public PreflightCheckState State { get; }

    /// <summary>Glif UI przypisany stanowi.</summary>
    public string Glyph => State switch
    {
        PreflightCheckState.Passed => "✓",
        PreflightCheckState.Warning => "↓",
        PreflightCheckState.Blocked => "!",
        _ => "?"
    };

    /// <summary>Status tekstowy dostępności i akcji.</summary>
    public string Status => State switch
    {
        PreflightCheckState.Passed => "Ready",
        PreflightCheckState.Warning => "Prepare",
        PreflightCheckState.Blocked => "Blocked",
        _ => "Unknown"
    };
}

/// <summary>Wiersz listy Workshop plan.</summary>
public sealed class WorkshopPlanRowViewModel
{
    public WorkshopPlanRowViewModel(WorkshopModPlanItem item)
    {
        Name = item.Name;
        WorkshopId = item.WorkshopId;
        State = item.State;
        // The remote size is used only when it is known and positive, otherwise a positive local
        // size is used. For example, remote null and local 0 gives "—", while remote 0 and local
        // 2048 formats the 2048.
        Size = item.RemoteSizeBytes is > 0
            ? ServersViewModel.FormatBytes(item.RemoteSizeBytes.Value)
            : item.LocalSizeBytes > 0
                ? ServersViewModel.FormatBytes(item.LocalSizeBytes)
                : "—";
    }

    /// <summary>Nazwa moda.</summary>
    public string Name { get; }

    /// <summary>Steam Workshop id.</summary>
    public string WorkshopId { get; }

    /// <summary>Stan modu.</summary>
    public WorkshopModPlanState State { get; }

    /// <summary>Rozmiar – remote jeśli znany, lokalny jako fallback.</summary>
    public string Size { get; }

    /// <summary>Status tekstowy.</summary>
    public string Status => State switch
    {
        WorkshopModPlanState.Installed => "Ready",
        WorkshopModPlanState.RequiresDownload => "Download",
        WorkshopModPlanState.RequiresUpdate => "Update",
        _ => "Unsupported"
    };

    /// <summary>Glif UI.</summary>
    public string Glyph => State switch
    {
        WorkshopModPlanState.Installed => "✓",
        WorkshopModPlanState.RequiresDownload => "+",
        WorkshopModPlanState.RequiresUpdate => "↻",
        _ => "!"
    };
}
