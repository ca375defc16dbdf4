/*
 * Drives the server list screen. It syncs a server catalogue from the backend, or from a Steam
 * query if that fails, keeps saved servers that the new data lacks, caches the result, and filters
 * it on a worker thread into visible rows. Filter edits go through RequestLocalFilter, which
 * either debounces through ScheduleFilterAsync or runs ApplyCataloguePresentationAsync at once. A
 * shared generation counter and the _searchCts token let newer work discard stale results.
 * ReplaceServers reuses row objects by id and then starts a capped, throttled ping pass. Presence
 * setup retries in the background until it succeeds, is disabled, or shutdown is requested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Each attempt gets its own 10-second budget linked to shutdownToken. It fetches config,
    /// initializes, and sets the browsing status. The loop ends when config is missing or disabled,
    /// when IsInitialized is true, or on shutdown. Any other outcome waits 10 seconds and tries
    /// again.
    /// </summary>
    private async Task InitializeDiscordAsync(CancellationToken shutdownToken)
    {
        // 🔥 Initialisiere Discord mit der Application ID aus der Platform-API
        if (_discord is null) return;
        while (!shutdownToken.IsCancellationRequested)
        {
            try
            {
                // With the linked source, either the timeout or shutdown cancels the config fetch,
                // the initialization and the status call alike.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                var config = (await _api.GetConfigAsync(cts.Token))?.Discord;
                // A null config or Enabled false ends the loop for good; it is not treated as a
                // failure to retry.
                if (config is null || !config.Enabled) return;

                // Initialisiere Discord SDK
                await _discord.InitializeAsync(new DiscordLauncherConfig(
                    Enabled: config.Enabled,
                    ApplicationId: config.ApplicationId,
                    LargeImageKey: config.LargeImageKey
                ), SettingsStore.Current.DiscordPresenceEnabled, cts.Token);

                // Aktualisiere Status nach Initialisierung
                await _discord.SetBrowsingAsync(cts.Token);
                // Initialization can return without throwing yet leave IsInitialized false. Only
                // true ends the loop; otherwise control falls through to the delay.
                if (_discord.IsInitialized) return;
                _logger.Warn("Discord initialization did not complete; retrying.");
            }
            catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
            {
                // The catch order matters: without this filtered catch, a shutdown cancellation
                // would reach the next catch, be logged as a timeout and be retried.
                return;
            }
            catch (OperationCanceledException)
            {
                // Reached when the 10-second CancelAfter fired while shutdown was not requested.
                _logger.Warn("Discord initialization timed out; retrying.");
            }
            catch (Exception ex)
            {
                _logger.Warn($"Discord initialization skipped: {ex.Message}; retrying.");
            }

            // The retry delay also observes shutdownToken, so closing never waits out the full 10
            // seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(10), shutdownToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Turning presence on also calls StartDiscordInitialization. In both cases the current flag is
    /// forwarded to SetUserEnabledAsync without awaiting the result.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (_discord is null) return;
        if (SettingsStore.Current.DiscordPresenceEnabled)
            StartDiscordInitialization();
        _ = _discord.SetUserEnabledAsync(SettingsStore.Current.DiscordPresenceEnabled);
    }

    /// <summary>
    /// Posting to the UI dispatcher runs the window changes and navigation on the UI thread,
    /// whatever thread raised the request. The server id is then wrapped in a server deep link and
    /// passed to OpenDeepLinkAsync.
    /// </summary>
    private void OnDiscordJoinRequested(string serverId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Bring launcher to front
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = desktop.MainWindow;
                if (mainWindow != null)
                {
                    // A minimized window is set back to Normal before Show and Activate bring it
                    // forward.
                    if (mainWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
                        mainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                    mainWindow.Show();
                    mainWindow.Activate();
                }
            }

            // Navigate to the server
            OpenDeepLinkAsync($"dayzplatform://server/{serverId}");
        });
    }

    /// <summary>
    /// Builds the status from the catalogue size. For example, 1234 entries in offline mode, saved
    /// five minutes ago, give "1,234 servers · offline cache · saved 5m ago", with grouping
    /// following the current culture. Modes other than offline or synced use the short cached form.
    /// The saved suffix is left out until _cacheSavedAt is set.
    /// </summary>
    private string CacheStatusLabel(string mode)
    {
        var savedAt = _cacheSavedAt is { } timestamp ? $" · saved {FormatCacheAge(timestamp)}" : "";
        return mode switch
        {
            "offline" => $"{_catalogue.Count:N0} servers · offline cache{savedAt}",
            "synced" => $"{_catalogue.Count:N0} servers · catalogue synced",
            _ => $"{_catalogue.Count:N0} cached{savedAt}"
        };
    }

    /// <summary>
    /// Reads Servers.Count, so it must run after the rows are replaced for the count to match.
    /// </summary>
    private string VisibleStatusLabel(string mode)
        => $"{CacheStatusLabel(mode)} · showing {Servers.Count:N0}";

    /// <summary>
    /// Uses the largest unit the age still fits under and truncates. 90 seconds gives "1m ago", and
    /// 25 hours gives "1d ago". A future timestamp yields a negative age and so "just now".
    /// </summary>
    private static string FormatCacheAge(DateTimeOffset savedAt)
    {
        var age = DateTimeOffset.UtcNow - savedAt;
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h ago";
        return $"{(int)age.TotalDays}d ago";
    }

    /// <summary>
    /// Filters synchronously on the calling thread and leaves the region and map options alone, so
    /// rows exist as soon as it returns.
    /// </summary>
    private void ApplyLocalFilter()
    {
        var (_, _, result) = RunLocalFilter(_catalogue, CaptureFilterQuery());
        ApplyFilterResults(result);
    }

    /// <summary>
    /// Filter state is refreshed even while suppressed, so the active-filter count stays current.
    /// The debounced path waits for input to settle. The immediate path cancels pending work
    /// through BeginFilterWork and filters right away.
    /// </summary>
    private void RequestLocalFilter(bool debounce)
    {
        UpdateFilterState();
        if (_suppressFilterRefresh) return;
        if (debounce)
        {
            _ = ScheduleFilterAsync();
        }
        else
        {
            var token = BeginFilterWork();
            _ = ApplyCataloguePresentationAsync(false, token);
        }
    }

    /// <summary>
    /// Replaces the shared token and bumps _filterGeneration. Any earlier run that compares its
    /// captured generation afterwards sees a mismatch and drops its results.
    /// </summary>
    private CancellationToken BeginFilterWork()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        Interlocked.Increment(ref _filterGeneration);
        return _searchCts.Token;
    }

    /// <summary>
    /// Snapshots the inputs into values, so the worker thread never reads view-model properties;
    /// favourites and recents are copied for the same reason. Sentinel labels such as "All regions"
    /// become null, meaning no constraint, and unparsable labels fall back to enum defaults.
    /// Featured communities are passed only when no filter other than HidePassworded is active.
    /// </summary>
    private CatalogueFilterQuery CaptureFilterQuery()
    {
        var filter = new CatalogueFilter(
            ParseEnum(SelectedView, CatalogueView.All),
            ParseEnum(SelectedSort, CatalogueSort.Players),
            SelectedRegion == "All regions" ? null : SelectedRegion,
            SelectedMap == "All maps" ? null : SelectedMap,
            ParseEnum(SelectedServerType, CatalogueServerType.Any),
            HasPlayersOnly,
            HasAvailableSlotsOnly,
            VerifiedOnly,
            GameId: SelectedGameId, // Use fixed DayZ game ID
            Listing: ParseEnum(SelectedListing, CatalogueListing.All),
            HidePassworded: HidePassworded,
            SecureOnly: SecureOnly,
            BattlEyeOnly: BattlEyeOnly,
            FirstPersonOnly: FirstPersonOnly);
        return new CatalogueFilterQuery(
            Search.Trim(),
            _favoriteIds.ToHashSet(StringComparer.Ordinal),
            _recentIds.ToList(),
            filter,
            CountActiveFilters(countPassworded: false) == 0 ? _featuredCommunities : null);
    }

    /// <summary>
    /// Runs off the UI thread. Region and map lists are computed only when includeOptions is true,
    /// and otherwise come back empty. When a featured set is present, Promote supplies the items to
    /// show and the set of featured ids.
    /// </summary>
    private static (IReadOnlyList<string> Regions, IReadOnlyList<string> Maps, FilteredServers Servers) RunLocalFilter(
        CompactServerCatalogue catalogue,
        CatalogueFilterQuery query,
        bool includeOptions = false)
    {
        var regions = includeOptions ? catalogue.GetRegions() : [];
        var maps = includeOptions ? catalogue.GetMaps() : [];
        var items = catalogue.Filter(query.Search, query.Favorites, query.Recents, query.Filter, 8000);
        IReadOnlySet<string>? featuredIds = null;
        if (query.Featured is { } featured)
            items = featured.Promote(items, query.Favorites, out featuredIds);

        return (regions, maps, new FilteredServers(items, featuredIds));
    }

    /// <summary>
    /// The generation, query and catalogue reference are captured before leaving the UI thread, so
    /// a catalogue swap during the run cannot mix states. The generation is checked twice, after
    /// the worker returns and again inside the UI callback, because a newer request can start
    /// between the two.
    /// </summary>
    private async Task ApplyCataloguePresentationAsync(bool updateOptions, CancellationToken ct = default)
    {
        var generation = Volatile.Read(ref _filterGeneration);
        var query = CaptureFilterQuery();
        var catalogue = _catalogue;
        try
        {
            var (regions, maps, result) = await Task.Run(() => RunLocalFilter(catalogue, query, updateOptions), ct);
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _filterGeneration)) return;
            await InvokeOnUiAsync(() =>
            {
                if (generation != Volatile.Read(ref _filterGeneration)) return;
                if (updateOptions) ApplyFilterOptions(regions, maps);
                ApplyFilterResults(result);
            });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// With active filters, the status counts matches against the cached total, e.g. "Showing 12
    /// matches · 3,400 cached". With no filters and an empty catalogue, the existing status is
    /// kept.
    /// </summary>
    private void ApplyFilterResults(FilteredServers result)
    {
        var items = result.Items;
        ReplaceServers(items, result.FeaturedIds);
        UpdateFilterState();
        UpdateEmptyState();
        if (HasActiveFilters)
            Status = $"Showing {items.Count:N0} matches · {_catalogue.Count:N0} cached";
        else if (_catalogue.Count > 0)
            Status = VisibleStatusLabel("loaded");
    }

    /// <summary>
    /// Runs inline when already on the UI thread. If the dispatcher throws
    /// InvalidOperationException, the action runs on the calling thread instead.
    /// </summary>
    private static async Task InvokeOnUiAsync(Action action)
    {
        try
        {
            if (Dispatcher.UIThread.CheckAccess())
                action();
            else
                await Dispatcher.UIThread.InvokeAsync(action);
        }
        catch (InvalidOperationException)
        {
            action();
        }
    }

    /// <summary>
    /// Matching ignores case, so "players" parses as Players; an empty or unknown label returns
    /// fallback.
    /// </summary>
    private static T ParseEnum<T>(string value, T fallback) where T : struct, Enum
        => Enum.TryParse(value, ignoreCase: true, out T parsed) ? parsed : fallback;

    /// <summary>
    /// Always takes the debounced path.
    /// </summary>
    private void FilterValueChanged() => RequestLocalFilter(debounce: true);

    private void UpdateFilterState()
    {
        var count = CountActiveFilters();
        ActiveFilterCount = count;
        HasActiveFilters = count > 0;
    }

    /// <summary>
    /// Each non-default input adds one, so a search text plus the Favorites view gives 2. Sort
    /// counts only outside the Recent view. Passing countPassworded false drops HidePassworded,
    /// which lets CaptureFilterQuery still apply featured promotion when that is the only toggle
    /// on.
    /// </summary>
    private int CountActiveFilters(bool countPassworded = true) =>
        (!string.IsNullOrWhiteSpace(Search) ? 1 : 0) +
        (SelectedView != "All" ? 1 : 0) +
        (SelectedGame != "DayZ" ? 1 : 0) +
        (SelectedRegion != "All regions" ? 1 : 0) +
        (SelectedMap != "All maps" ? 1 : 0) +
        (SelectedServerType != "Any" ? 1 : 0) +
        (SelectedListing != "All" ? 1 : 0) +
        (SelectedSort != "Players" && SelectedView != "Recent" ? 1 : 0) +
        (HasPlayersOnly ? 1 : 0) +
        (HasAvailableSlotsOnly ? 1 : 0) +
        (VerifiedOnly ? 1 : 0) +
        (HidePassworded && countPassworded ? 1 : 0) +
        (SecureOnly ? 1 : 0) +
        (BattlEyeOnly ? 1 : 0) +
        (FirstPersonOnly ? 1 : 0);

    /// <summary>
    /// Does nothing unless the list is empty. A count of 1 in the Favorites or Recent view means
    /// the view itself is the only active filter, so the message describes an empty list rather
    /// than over-filtering.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (!IsEmpty)
            return;
        if (SelectedView == "Favorites" && ActiveFilterCount == 1)
        {
            EmptyTitle = "No favorites yet";
            EmptyBody = "Servers you favorite will appear here.";
        }
        else if (SelectedView == "Recent" && ActiveFilterCount == 1)
        {
            EmptyTitle = "No recent servers yet";
            EmptyBody = "Servers you join will appear here.";
        }
        else if (HasActiveFilters)
        {
            EmptyTitle = "No matching servers";
            EmptyBody = "Try clearing your filters to see more servers.";
        }
        else
        {
            EmptyTitle = "No servers yet";
            EmptyBody = "Refresh the list once while online to enable offline search.";
        }
    }

    private void RefreshFilterOptions()
    {
        ApplyFilterOptions(_catalogue.GetRegions(), _catalogue.GetMaps());
    }

    /// <summary>
    /// Refilling the lists writes SelectedRegion and SelectedMap. Suppression keeps those writes
    /// from starting a filter pass, and the finally block clears it even if a setter throws.
    /// </summary>
    private void ApplyFilterOptions(IReadOnlyList<string> regions, IReadOnlyList<string> maps)
    {
        _suppressFilterRefresh = true;
        try
        {
            ReplaceOptions(RegionOptions, "All regions", regions, selected => SelectedRegion = selected, SelectedRegion);
            ReplaceOptions(MapOptions, "All maps", maps, selected => SelectedMap = selected, SelectedMap);
        }
        finally
        {
            _suppressFilterRefresh = false;
        }
    }

    /// <summary>
    /// Values are trimmed, deduplicated and sorted ignoring case, with the default label kept
    /// first. The previous selection survives when it still exists in any casing and takes the
    /// list's spelling. For example, a current "alpha" with "Alpha" in the list selects "Alpha";
    /// otherwise the default is selected.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<string> target, string defaultValue, IEnumerable<string> values, Action<string> select, string current)
    {
        var next = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        target.Clear();
        target.Add(defaultValue);
        foreach (var value in next) target.Add(value);
        select(target.Any(value => string.Equals(value, current, StringComparison.OrdinalIgnoreCase)) ? target.First(value => string.Equals(value, current, StringComparison.OrdinalIgnoreCase)) : defaultValue);
    }

    /// <summary>
    /// Only exact, case-sensitive members of ViewOptions are accepted; null or unknown views are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void SetView(string? view)
    {
        if (view is not null && ViewOptions.Contains(view, StringComparer.Ordinal))
            SelectedView = view;
    }

    /// <summary>
    /// Cancels any pending debounced pass, then resets all fifteen inputs while suppressed, so
    /// RequestLocalFilter returns early for each one. A single immediate filter runs at the end.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        _searchCts?.Cancel();
        _suppressFilterRefresh = true;
        try
        {
            Search = "";
            SelectedView = "All";
            SelectedGame = "DayZ";
            SelectedRegion = "All regions";
            SelectedMap = "All maps";
            SelectedServerType = "Any";
            SelectedListing = "All";
            SelectedSort = "Players";
            HasPlayersOnly = false;
            HasAvailableSlotsOnly = false;
            VerifiedOnly = false;
            HidePassworded = false;
            SecureOnly = false;
            BattlEyeOnly = false;
            FirstPersonOnly = false;
        }
        finally
        {
            _suppressFilterRefresh = false;
        }
        RequestLocalFilter(false);
    }

    /// <summary>
    /// Rows are matched by id, so existing row objects are updated rather than recreated; if ids
    /// repeat in the old list, the first row wins. Favourite and featured flags are recomputed for
    /// every row. The selection is restored by id, or cleared if that server left the list. Outside
    /// showcase mode, a new ping pass follows.
    /// </summary>
    private void ReplaceServers(IReadOnlyList<ServerSummary> items, IReadOnlySet<string>? featuredIds = null)
    {
        var selectedId = SelectedServer?.Id;
        var existingById = new Dictionary<string, ServerRowViewModel>(Servers.Count, StringComparer.Ordinal);
        foreach (var row in Servers)
            existingById.TryAdd(row.Id, row);
        var next = new List<ServerRowViewModel>(items.Count);
        foreach (var item in items)
        {
            if (existingById.TryGetValue(item.Id, out var row))
            {
                // ApplyServer is skipped when the incoming summary compares equal to the one the
                // row already holds.
                if (row.Server != item)
                    row.ApplyServer(item);
                row.IsFavorite = _favoriteIds.Contains(item.Id);
            }
            else
            {
                row = new ServerRowViewModel(item, _favoriteIds.Contains(item.Id));
            }
            row.IsFeatured = featuredIds is not null && featuredIds.Contains(item.Id);
            next.Add(row);
        }
        Servers.ReplaceAll(next);
        IsEmpty = Servers.Count == 0;
        if (selectedId is not null)
            SelectedServer = Servers.FirstOrDefault(row => row.Id == selectedId);
        if (!_showcaseMode) _ = PingVisibleServersAsync();
    }

    /// <summary>
    /// Loads a fixed list into a new catalogue and applies the given filters synchronously, with no
    /// sync, cache write or real pings. Options are rebuilt before the selections are assigned.
    /// Status counts the input list rather than the catalogue: 20 servers with a search matching 5
    /// show "Showing 5 matches · 20 servers".
    /// </summary>
    internal void SetShowcaseCatalogue(
        IReadOnlyList<ServerSummary> servers,
        string? selectedServerId = null,
        string search = "",
        string selectedGame = "DayZ",
        string region = "All regions",
        string map = "All maps",
        string serverType = "Any",
        bool hasPlayersOnly = false,
        bool hasAvailableSlotsOnly = false,
        bool verifiedOnly = false)
    {
        _catalogue = new CompactServerCatalogue(servers.Count);
        foreach (var server in servers) _catalogue.AddOrUpdate(server);
        RefreshFilterOptions();
        _suppressFilterRefresh = true;
        try
        {
            Search = search;
            SelectedGame = selectedGame;
            SelectedRegion = region;
            SelectedMap = map;
            SelectedServerType = serverType;
            HasPlayersOnly = hasPlayersOnly;
            HasAvailableSlotsOnly = hasAvailableSlotsOnly;
            VerifiedOnly = verifiedOnly;
        }
        finally
        {
            _suppressFilterRefresh = false;
        }
        ApplyLocalFilter();
        var samplePings = new[] { 38, 46, 53, 61, 72, 84, 97, 112 };
        // Sample pings cycle by row index; row 9 takes samplePings[9 % 8], which is 46.
        for (var i = 0; i < Servers.Count; i++) Servers[i].SetPing(samplePings[i % samplePings.Length]);
        // Falls back to the first row when selectedServerId is null or not among the rows.
        SelectedServer = Servers.FirstOrDefault(server => server.Id == selectedServerId) ?? Servers.FirstOrDefault();
        Status = HasActiveFilters ? $"Showing {Servers.Count:N0} matches · {servers.Count:N0} servers" : $"{servers.Count:N0} servers · ready to browse";
    }

    /// <summary>
    /// Each call cancels the previous pass and pings at most the first 48 rows, eight at a time,
    /// passing 2500 as the timeout argument. Rows without an endpoint get a null ping. Results that
    /// arrive after cancellation are not written to rows.
    /// </summary>
    private async Task PingVisibleServersAsync()
    {
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        _pingCts = new CancellationTokenSource();
        var ct = _pingCts.Token;
        var snapshot = Servers.Take(48).ToList();
        using var gate = new SemaphoreSlim(8);
        var tasks = snapshot.Select(async row =>
        {
            // A cancelled wait throws before the try block, so Release is not called for a slot
            // never taken; the WhenAll catch absorbs the exception.
            await gate.WaitAsync(ct);
            try
            {
                var endpoint = row.Server.Endpoint;
                if (endpoint is null)
                {
                    row.SetPing(null);
                    return;
                }
                var ping = await HostPingClient.PingAsync(endpoint.Host, 2500, ct);
                if (!ct.IsCancellationRequested) row.SetPing(ping);
            }
            catch (OperationCanceledException) { }
            finally { gate.Release(); }
        });
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Another call within 160 ms cancels this one through BeginFilterWork. IsSearching is cleared
    /// only by the run that still owns the current generation, so a superseded run cannot hide a
    /// newer run's indicator.
    /// </summary>
    private async Task ScheduleFilterAsync()
    {
        var ct = BeginFilterWork();
        var generation = Volatile.Read(ref _filterGeneration);
        try
        {
            await Task.Delay(160, ct);
            if (generation != Volatile.Read(ref _filterGeneration)) return;
            IsSearching = true;
            Error = "";
            await ApplyCataloguePresentationAsync(false, ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (generation == Volatile.Read(ref _filterGeneration))
                IsSearching = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Cancelling _searchCts stops pending filter work. The incremented _loadGeneration marks
        // this sync, so progress, results and the final IsLoading change from an older overlapping
        // refresh are ignored.
        _searchCts?.Cancel();
        var generation = Interlocked.Increment(ref _loadGeneration);
        IsLoading = true;
        IsSearching = false;
        Error = "";
        Status = _catalogue.Count > 0 ? $"Syncing catalogue… ({_catalogue.Count:N0} cached)" : "Syncing catalogue…";
        try
        {
            // One 12-minute budget covers config, sync, restore, cache save and presentation. On
            // timeout, any existing catalogue stays in place.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(12));
            try
            {
                // Config failures are swallowed, so sync goes ahead with the current settings.
                var config = await _api.GetConfigAsync(cts.Token);
                if (config is not null) ApplyLauncherConfig(config);
            }
            catch { }
            RealLaunchEnabled = true;
            WorkshopDownloadsEnabled = true;
            LaunchButtonLabel = "Join";
            // Progress<T> posts reports to the context captured at construction, and stale
            // generations are dropped. For example, (1200, 5000) shows "1,200 of 5,000 servers",
            // while a null or zero total shows only the loaded count.
            var progress = new Progress<(int Loaded, int? Total)>(p =>
            {
                if (generation != _loadGeneration)
                    return;
                Status = p.Total is > 0
                    ? $"Syncing catalogue… {p.Loaded:N0} of {p.Total.Value:N0} servers"
                    : $"Syncing catalogue… {p.Loaded:N0} servers";
            });
            var syncAllocationStart = MemoryDiagnostics.AllocatedBytes;
            // FilterFakeServers runs on the result from either source, backend or Steam.
            var incoming = DayZSteamServerBrowser.FilterFakeServers(await SyncCatalogueAsync(progress, cts.Token));
            if (generation != _loadGeneration)
                return;
            _favoriteIds = await _favorites.LoadAsync();
            _recentIds = await _recent.LoadAsync();
            // Favourites and recents are loaded first, so their fresh ids are used. Fallbacks must
            // be taken while _catalogue still holds the previous data, because the next line
            // replaces it.
            var fallbacks = CaptureSavedFallbacks(_catalogue, incoming);
            _catalogue = incoming;
            await RestoreMissingSavedServersAsync(fallbacks, cts.Token);
            // Saving after the restore step means the cache includes the restored servers.
            // _cacheSavedAt is set only once the save has completed.
            await _cache.SaveAsync(_catalogue, cts.Token);
            _cacheSavedAt = DateTimeOffset.UtcNow;
            // Invalidates any filter pass still running against the old catalogue, then presents
            // the new one with rebuilt region and map options.
            BeginFilterWork();
            await ApplyCataloguePresentationAsync(updateOptions: true, cts.Token);
            // Trims spare catalogue capacity, then runs a forced, blocking, compacting full
            // collection on a worker thread, with one large-object-heap compaction.
            ReleaseCatalogueImportBuffers(syncAllocationStart);
            MemoryDiagnostics.Log(_logger, "catalogue-synced", syncAllocationStart, _catalogue);
            Status = VisibleStatusLabel("synced");
        }
        catch (OperationCanceledException)
        {
            // Only the current refresh reports. When a catalogue exists, a timeout shows as
            // offline mode instead of an error.
            if (generation == _loadGeneration)
            {
                Error = _catalogue.Count > 0 ? "" : "Sync timed out";
                Status = _catalogue.Count > 0 ? VisibleStatusLabel("offline") : "Sync timed out";
            }
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration)
                return;
            // With a catalogue, the failure is shown as offline and the existing rows are filtered
            // again without rebuilding options. Only an empty catalogue surfaces the exception
            // message.
            _logger.Error("Catalogue sync failed", ex);
            if (_catalogue.Count > 0)
            {
                Error = "";
                BeginFilterWork();
                await ApplyCataloguePresentationAsync(false);
                Status = VisibleStatusLabel("offline");
            }
            else
            {
                Error = ex.Message;
                Status = "Sync failed — no cache yet";
            }
        }
        finally
        {
            if (generation == _loadGeneration)
                IsLoading = false;
        }
    }

    /// <summary>
    /// Tries the backend first. Transport errors, invalid JSON and backend timeouts fall back to
    /// the Steam query. A timeout falls back only when ct is not cancelled, so expiry of the
    /// caller's budget propagates instead of starting a second query; other exception types
    /// propagate too.
    /// </summary>
    private async Task<CompactServerCatalogue> SyncCatalogueAsync(
        IProgress<(int Loaded, int? Total)> progress,
        CancellationToken ct)
    {
        // Primary -> Backend API for full server list
        try { return await _api.SyncCompactCatalogueAsync(progress, ct); }
        catch (HttpRequestException ex) { _logger.Warn("Full catalogue sync unavailable; falling back to Steamworks: " + ex.Message); }
        catch (System.Text.Json.JsonException ex) { _logger.Warn("Full catalogue sync was invalid; falling back to Steamworks: " + ex.Message); }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { _logger.Warn("Full catalogue sync timed out; falling back to Steamworks: " + ex.Message); }
        return await DayZSteamServerBrowser.QueryAsync(progress, ct);
    }
    /// <summary>
    /// Ids that parse as a Steam host and port are read through DayZSteamServerBrowser with that
    /// host and port; all other ids are requested from the backend.
    /// </summary>
    private async Task<IReadOnlyList<ModReference>> LoadServerModsAsync(string serverId, CancellationToken ct = default)
    {
        if (DayZSteamServerBrowser.TryParseSteamId(serverId, out var host, out var port))
            return await DayZSteamServerBrowser.ReadModsAsync(host, port, ct);
        return await _api.GetServerModsAsync(serverId, ct);
    }

    private void ReleaseCatalogueImportBuffers(long allocatedBytesAtStart)
    {
        _catalogue.TrimExcess();
        _ = Task.Run(() =>
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        });
    }

    /// <summary>
    /// Each favourite or recent id is checked once. An id is kept only when incoming lacks it and
    /// previous holds a non-null entry, so a favourite missing from the new sync keeps its last
    /// known summary.
    /// </summary>
    private Dictionary<string, ServerSummary> CaptureSavedFallbacks(CompactServerCatalogue previous, CompactServerCatalogue incoming)
    {
        var fallbacks = new Dictionary<string, ServerSummary>(StringComparer.Ordinal);
        foreach (var id in _favoriteIds.Concat(_recentIds).Distinct(StringComparer.Ordinal))
        {
            if (!incoming.TryGet(id, out _) && previous.TryGet(id, out var server) && server is not null)
                fallbacks[id] = server;
        }

        return fallbacks;
    }
}
