/*
 * Drives the server screen's selection, readiness checks, version gate and join flow. Selecting a
 * server runs RefreshSelectionExperienceAsync, which builds preflight, history and change rows
 * concurrently and stores _currentPreflight; the version gate later reapplies that stored result
 * before adding its own "DayZ version" row. Version results come from a checker cached per install
 * path for two minutes behind _dayZUpdateGate. Joining loads the server's mods, launches, records
 * mod usage and recent history, and sets presence through _discord. A launch generation counter
 * lets only the newest launch's exit reset presence. Favourite and recent ids live in in-memory
 * collections that are mirrored to their stores.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Rewrites a saved id to its canonical form in both lists, and saves a store only when its
    /// list held the old id. Example: recent [a, b, c] migrating b to a becomes [a, a, c], and
    /// Distinct keeps the first occurrence to give [a, c], still capped at 20.
    /// </summary>
    private async Task MigrateSavedServerIdAsync(string previousId, string canonicalId)
    {
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal)) return;

        // Remove reports whether the id was present, so the add and the save happen only for ids
        // that were actually favourited.
        if (_favoriteIds.Remove(previousId))
        {
            _favoriteIds.Add(canonicalId);
            await _favorites.SaveAsync(_favoriteIds);
        }

        if (_recentIds.Contains(previousId, StringComparer.Ordinal))
        {
            _recentIds = _recentIds
                .Select(id => string.Equals(id, previousId, StringComparison.Ordinal) ? canonicalId : id)
                .Distinct(StringComparer.Ordinal)
                .Take(20)
                .ToList();
            await _recent.SaveAsync(_recentIds);
        }
    }

    private bool CanRefreshSelected() => SelectedServer is not null && !IsRefreshingServer;

    [RelayCommand]
    private async Task LaunchSelectedAsync()
    {
        if (SelectedServer is null)
        {
            Error = "Select a server first";
            return;
        }

        // The selection is captured once because SelectedServer can change during the awaits
        // below, and every later step must act on the server the user pressed Join for.
        var selected = SelectedServer;
        if (!_accessPolicy.CanAccessGame(selected.GameId))
        {
            Error = _accessPolicy.GetAccessBlockReason(selected.GameId)
                ?? selected.GameName + " is not available for this launcher session.";
            Status = "Browsing only";
            return;
        }

        // These gates run before any busy flag is set, so a rejected join leaves the progress UI
        // untouched.
        if (IsDayZ(selected.GameId)
            && string.IsNullOrWhiteSpace(SettingsStore.Current.PlayerName))
        {
            Error = "Set your player name in Settings before joining DayZ.";
            return;
        }
        // Returns false only when the version check says launch is blocked; a timeout or a failed
        // check lets the join continue.
        if (IsDayZ(selected.GameId) && !await EnsureDayZCurrentForLaunchAsync())
        {
            return;
        }

        IsLoading = true;
        WorkshopBusy = true;
        Error = "";
        WorkshopLog.Clear();
        HasWorkshopLog = false;
        WorkshopPercent = 0;
        WorkshopStatus = "Checking mods…";

        var serverId = selected.Id;
        var serverName = selected.Name;
        var gameId = selected.GameId;

        try
        {
            // A failure to load the mods is only logged, and the launch goes ahead with an empty
            // list, which also skips the usage recording below.
            IReadOnlyList<ModReference> usedMods = Array.Empty<ModReference>();
            try { usedMods = await LoadServerModsAsync(serverId); }
            catch (Exception ex) { _logger.Warn("Could not load server mods for Workshop usage history: " + ex.Message); }

            // Progress<T> posts each report to the context it was created on, so these property
            // updates run there. A report with no percent keeps the last percent shown, one with no
            // message the last message.
            var progress = new Progress<WorkshopDownloadProgress>(p =>
            {
                if (p.Percent is { } pct) WorkshopPercent = pct;
                if (!string.IsNullOrWhiteSpace(p.Message))
                {
                    WorkshopStatus = p.Message;
                    PushWorkshopLog(p.Message);
                }
            });

            var launchedServer = selected.Server;
            var launchedAt = DateTimeOffset.UtcNow;
            // Ids with the "steam:" prefix go through the discovered-server path, which receives
            // the server object and its mods; all other servers are launched by id alone.
            var result = launchedServer.Id.StartsWith("steam:", StringComparison.Ordinal)
                ? await _orchestrator.LaunchDiscoveredServerAsync(launchedServer, usedMods, true, progress)
                : await _orchestrator.LaunchServerAsync(serverId, true, progress);
            if (usedMods.Count > 0)
            {
                await _workshopUsage.RecordUseAsync(usedMods, serverName);
            }

            // After the store is updated, the in-memory list is mirrored: the id moves to the
            // front and the list is trimmed to 20. Example: with 20 entries and a new id, the list
            // grows to 21 and the oldest entry at the end is dropped.
            await _recent.AddAsync(serverId);
            _recentIds.Remove(serverId);
            _recentIds.Insert(0, serverId);
            if (_recentIds.Count > 20) _recentIds.RemoveRange(20, _recentIds.Count - 20);
            // Recent order has changed, so the catalogue is re-presented only when that view is
            // the one showing.
            if (SelectedView == "Recent")
            {
                BeginFilterWork();
                await ApplyCataloguePresentationAsync(updateOptions: false);
            }

            Status = "Launching " + serverName;
            WorkshopStatus = StartingGameStatus(gameId);
            // If no progress report ever set a percent, a successful launch shows 100.
            if (WorkshopPercent <= 0) WorkshopPercent = 100;
            if (_discord is not null)
                await _discord.SetPlayingAsync(launchedServer, launchedAt);
            // Each launch gets a unique, increasing generation. Example: launch 1 gets 1 and
            // launch 2 gets 2; when game 1 exits, 1 no longer equals 2, so the presence set for
            // launch 2 is kept.
            var launchGeneration = Interlocked.Increment(ref _activeLaunchGeneration);
            if (result.Process is not null)
                _ = ResetPresenceWhenGameExitsAsync(result.Process, launchGeneration);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            WorkshopStatus = "Launch failed";
            _logger.Error("Launch failed", ex);
        }
        finally
        {
            // Runs on success and on failure, so the busy flags are always cleared.
            IsLoading = false;
            WorkshopBusy = false;
        }
    }

    private async Task ResetPresenceWhenGameExitsAsync(ProcessLaunchSession process, int launchGeneration)
    {
        try
        {
            await process.Exited;
            // Volatile.Read takes the latest generation written by Interlocked, so a launch
            // started on another thread is seen.
            if (launchGeneration == Volatile.Read(ref _activeLaunchGeneration) && _discord is not null)
                await _discord.SetBrowsingAsync();
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not observe launched game process {process.ProcessId}: {ex.Message}");
        }
    }


    [RelayCommand]
    private void OpenDiscordCommunity()
    {
        try
        {
            LauncherCommunityLinks.OpenUrl(
                LauncherCommunityLinks.DiscordInviteUrl);
        }
        catch (Exception ex)
        {
            Status = "Discord could not be opened: " + ex.Message;
        }
    }


    [RelayCommand]
    private async Task ToggleFavoriteAsync()
    {
        if (SelectedServer is null) return;
        var serverId = SelectedServer.Id;
        var serverName = SelectedServer.Name;

        // HashSet-style Add returns false when the id is already present, which turns this line
        // into a one-step toggle. The whole set is saved each time.
        if (!_favoriteIds.Add(serverId)) _favoriteIds.Remove(serverId);
        await _favorites.SaveAsync(_favoriteIds);

        var isFavorite = _favoriteIds.Contains(serverId);
        SelectedServer.IsFavorite = isFavorite;
        FavoriteButtonLabel = isFavorite ? "Unfavorite" : "Favorite";
        // Re-presenting the catalogue lets a favourites-filtered view drop or gain this row right
        // away.
        BeginFilterWork();
        await ApplyCataloguePresentationAsync(updateOptions: false);
        Status = isFavorite ? "Favorited “" + serverName + "”" : "Removed “" + serverName + "” from favorites";
    }

    /// <summary>
    /// Takes the favourite ids again from the store after another part of the launcher changed it
    /// (the HTML import), so the next toggle does not save over them, then refreshes the list so the
    /// new favourites are matched and shown.
    /// </summary>
    public async Task ReloadFavoritesAsync()
    {
        _favoriteIds = await _favorites.LoadAsync();
        await RefreshAsync();
    }

    /// <summary>
    /// Launch is disabled while the check runs, and the prior CanPrepareAndLaunch is kept so it can
    /// be restored when detection fails, times out or throws.
    /// </summary>
    public async Task RefreshDayZUpdateGateAsync(bool force = false)
    {
        var selected = SelectedServer;
        if (selected is null || !IsDayZ(selected.GameId))
        {
            ResetDayZUpdateUi();
            return;
        }

        var selectedId = selected.Id;
        IsDayZUpdateChecking = true;
        var baseCanLaunch = CanPrepareAndLaunch;
        CanPrepareAndLaunch = false;
        LaunchButtonLabel = "Checking DayZ…";

        try
        {
            // A single 10-second timeout covers both install detection and the update check; when
            // it expires, the OperationCanceledException handler restores the base state.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var install = await _joinInstallDetector.DetectAsync(cts.Token);
            // With no install found, or with a different server now selected, no version row is
            // added.
            if (install is null || SelectedServer?.Id != selectedId)
            {
                RestoreBasePreflight(baseCanLaunch);
                return;
            }

            var update = await GetDayZUpdateStatusAsync(install.InstallPath, cts.Token, force);
            // The result belongs to a server that is no longer selected, so it is discarded.
            if (SelectedServer?.Id != selectedId)
            {
                return;
            }

            // The selected server's stored preflight is reapplied first so that the version status
            // and any launch block below are applied last and override it.
            RestoreBasePreflight(baseCanLaunch);

            ApplyDayZUpdateStatus(update);
            AddDayZVersionCheck(update);

            if (update.BlocksLaunch)
            {
                CanPrepareAndLaunch = false;
                LaunchButtonLabel = "Update DayZ";
                PreflightSummary = "DayZ must be updated in Steam before joining this server.";
            }
        }
        catch (OperationCanceledException)
        {
            RestoreBasePreflight(baseCanLaunch);
        }
        catch (Exception ex)
        {
            _logger.Warn("DayZ update check failed: " + ex.Message);
            RestoreBasePreflight(baseCanLaunch);
        }
        finally
        {
            IsDayZUpdateChecking = false;
        }
    }

    /// <summary>
    /// This check lets the join continue whenever it cannot decide: no detected install, a timeout
    /// or an error all return true. Only a result that blocks launch stops the join. force bypasses
    /// the two-minute cache so the state is current at the moment of joining.
    /// </summary>
    private async Task<bool> EnsureDayZCurrentForLaunchAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var install = await _joinInstallDetector.DetectAsync(cts.Token);
            if (install is null)
            {
                return true;
            }

            var update = await GetDayZUpdateStatusAsync(
                install.InstallPath,
                cts.Token,
                force: true);

            ApplyDayZUpdateStatus(update);
            AddDayZVersionCheck(update);

            if (!update.BlocksLaunch)
            {
                return true;
            }

            CanPrepareAndLaunch = false;
            LaunchButtonLabel = "Update DayZ";
            PreflightSummary = "DayZ must be updated in Steam before joining this server.";
            Error = update.Detail;
            Status = "DayZ update required";
            return false;
        }
        catch (OperationCanceledException)
        {
            _logger.Warn("DayZ launch-time update check timed out; allowing the existing launch checks to continue.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn("DayZ launch-time update check failed: " + ex.Message + "; allowing launch checks to continue.");
            return true;
        }
    }

    /// <summary>
    /// This double-checked cache is keyed on install path, compared ignoring case. Example: a
    /// result 90 seconds old for the same path is returned, while one 130 seconds old is checked
    /// again. The lock-free check avoids the semaphore in the common case, and the second check
    /// lets callers that queued behind a running check reuse its result. force skips both checks,
    /// but its fresh result still refills the cache.
    /// </summary>
    private async Task<DayZUpdateStatus> GetDayZUpdateStatusAsync(
        string installPath,
        CancellationToken cancellationToken,
        bool force)
    {
        if (!force
            && _cachedDayZUpdateStatus is not null
            && string.Equals(
                _cachedDayZInstallPath,
                installPath,
                StringComparison.OrdinalIgnoreCase)
            && DateTimeOffset.UtcNow - _cachedDayZUpdateAt < TimeSpan.FromMinutes(2))
        {
            return _cachedDayZUpdateStatus;
        }

        // If cancellation happens while waiting, WaitAsync throws before the try block, so Release
        // is never called for a slot that was not acquired.
        await _dayZUpdateGate.WaitAsync(cancellationToken);

        try
        {
            if (!force
                && _cachedDayZUpdateStatus is not null
                && string.Equals(
                    _cachedDayZInstallPath,
                    installPath,
                    StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.UtcNow - _cachedDayZUpdateAt < TimeSpan.FromMinutes(2))
            {
                return _cachedDayZUpdateStatus;
            }

            var update = await _dayZUpdateChecker.CheckAsync(installPath, cancellationToken);
            _cachedDayZUpdateStatus = update;
            _cachedDayZUpdateAt = DateTimeOffset.UtcNow;
            _cachedDayZInstallPath = installPath;
            return update;
        }
        finally
        {
            _dayZUpdateGate.Release();
        }
    }

    /// <summary>
    /// Prefers the selected server's stored preflight result; only when there is none does it use
    /// the fallback flag to choose between the Join and Resolve issues states.
    /// </summary>
    private void RestoreBasePreflight(bool fallbackCanLaunch)
    {
        if (_currentPreflight is not null && _preflightServerId == SelectedServer?.Id)
        {
            ApplyPreflight(_currentPreflight);
            return;
        }

        CanPrepareAndLaunch = fallbackCanLaunch;
        LaunchButtonLabel = fallbackCanLaunch ? "Join" : "Resolve issues";
    }

    private void ResetDayZUpdateUi()
    {
        IsDayZUpdateRequired = false;
        IsDayZUpdateChecking = false;
        ShowSteamUpdateAction = false;
        DayZUpdateBannerText = "";
        DayZBuildLabel = "";
        // The loop walks backwards so RemoveAt does not shift unvisited rows and skip a duplicate
        // label.
        for (var i = PreflightChecks.Count - 1; i >= 0; i--)
        {
            if (string.Equals(PreflightChecks[i].Label, "DayZ version", StringComparison.Ordinal))
            {
                PreflightChecks.RemoveAt(i);
            }
        }
    }

    private void ApplyDayZUpdateStatus(DayZUpdateStatus status)
    {
        // Example: installed 100 with required 105 gives "Installed build 100 · current build
        // 105". A null or equal required build shows only the installed build, and a null
        // installed build gives "Build unknown".
        DayZBuildLabel = status.InstalledBuildId is { } installed
            ? status.RequiredBuildId is { } required && required != installed
                ? $"Installed build {installed} · current build {required}"
                : $"Installed build {installed}"
            : "Build unknown";

        IsDayZUpdateRequired = status.State == DayZUpdateState.UpdateRequired;
        ShowSteamUpdateAction = IsDayZUpdateRequired;
        DayZUpdateBannerText = IsDayZUpdateRequired
            ? "DayZ update required before joining"
            : status.State == DayZUpdateState.UpToDate ? "DayZ is up to date" : "DayZ update status unavailable";
    }

    private void AddDayZVersionCheck(DayZUpdateStatus status)
    {
        for (var i = PreflightChecks.Count - 1; i >= 0; i--)
        {
            if (string.Equals(PreflightChecks[i].Label, "DayZ version", StringComparison.Ordinal))
            {
                PreflightChecks.RemoveAt(i);
            }
        }

        // Any state other than UpToDate and UpdateRequired shows as a warning row rather than a
        // blocking one.
        var state = status.State switch
        {
            DayZUpdateState.UpToDate => PreflightCheckState.Passed,
            DayZUpdateState.UpdateRequired => PreflightCheckState.Blocked,
            _ => PreflightCheckState.Warning
        };
        // Only UnableToDetermine gets the note that joining is still allowed; other warning states
        // keep their detail unchanged.
        var detail = status.State == DayZUpdateState.UnableToDetermine
            ? status.Detail + " You can still join."
            : status.Detail;
        // The row is placed fourth, or at the end when there are fewer rows. Example: with 2 rows
        // it goes at index 2; with 5 rows it goes at index 3.
        var insertAt = Math.Min(3, PreflightChecks.Count);
        PreflightChecks.Insert(
            insertAt,
            new PreflightCheckRowViewModel(new PreflightCheck("dayz-update", "DayZ version", state, detail)));
    }

    [RelayCommand]
    private async Task RefreshDayZUpdateAsync() => await RefreshDayZUpdateGateAsync(force: true);

    [RelayCommand]
    private void OpenSteamDownloads()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "steam://open/downloads",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Error = "Could not open Steam downloads: " + ex.Message;
        }
    }

    public string? SelectedGameId
    {
        get
        {
            // Isolated builds always report their own game, whatever the selector text holds.
            if (ProductProfile.IsIsolatedGameBuild)
            {
                return ProductProfile.GameId;
            }

            // An unrecognised option falls back to "dayz", and "All games" yields null.
            return SelectedGame switch
            {
                "DayZ" => "dayz",
                "Arma 3" => "arma3",
                "All games" => null,
                _ => "dayz"
            };
        }
    }

    public bool ShowGameSelector => !ProductProfile.IsIsolatedGameBuild;

    internal static string DefaultGameSelectionName =>
        ProductProfile.IsIsolatedGameBuild
            ? ProductProfile.GameDisplayName
            : "DayZ";

    internal static bool IsDayZ(string gameId) =>
        string.Equals(gameId, "dayz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, and unknown ids are returned
    /// unchanged. Example: "ARMA3" becomes "Arma 3", while "foo" stays "foo".
    /// </summary>
    internal static string DisplayGameName(string gameId) => gameId.ToLowerInvariant() switch
    {
        "dayz" => "DayZ",
        "arma3" => "Arma 3",
        _ => gameId
    };

    internal static string StartingGameStatus(string gameId) =>
        "Starting " + DisplayGameName(gameId) + "…";

    /// <summary>
    /// This method never throws. The timeout message is logged only when the caller's own token was
    /// cancelled; any other cancellation falls to the general handler. On failure the current
    /// options stay as they are.
    /// </summary>
    private async Task RefreshGameOptionsSafeAsync(CancellationToken ct = default)
    {
        try
        {
            var config = await _api.GetConfigAsync(ct);
            if (config is not null)
            {
                ApplyLauncherConfig(config);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.Warn("Launcher configuration check timed out; keeping built-in game support available.");
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not refresh launcher configuration: " + ex.Message);
        }
    }

    private void ApplyLauncherConfig(LauncherConfigDto config)
    {
        ApplyFeaturedCommunities(config.FeaturedCommunities);

        // This is set to true regardless of what the configuration contains.
        IsArma3Available = true;

        if (ProductProfile.IsIsolatedGameBuild)
        {
            var expectedGame = ProductProfile.GameDisplayName;
            // The list is compared before it is cleared, so an unchanged list raises no
            // collection-change notifications.
            if (GameOptions.Count != 1
                || !string.Equals(GameOptions[0], expectedGame, StringComparison.Ordinal))
            {
                GameOptions.Clear();
                GameOptions.Add(expectedGame);
            }

            if (!string.Equals(SelectedGame, expectedGame, StringComparison.Ordinal))
            {
                SelectedGame = expectedGame;
            }

            return;
        }

        var desired = new[] { "DayZ", "Arma 3", "All games" };
        if (!GameOptions.SequenceEqual(desired, StringComparer.Ordinal))
        {
            GameOptions.Clear();
            foreach (var option in desired)
            {
                GameOptions.Add(option);
            }
        }

        // A selection that is no longer offered falls back to the first game option.
        if (!GameOptions.Contains(SelectedGame, StringComparer.Ordinal))
        {
            SelectedGame = "DayZ";
        }
    }

    private void ApplyFeaturedCommunities(List<FeaturedCommunityDto>? communities)
    {
        // A single string represents the whole list, one line of name, game id and pattern per
        // community. A null list gives a null signature. When the signature is unchanged, the
        // rebuild, the log line and the refilter are all skipped.
        var signature = communities is null
            ? null
            : string.Join(
                '\n',
                communities.Select(c => $"{c.Name}\t{c.GameId}\t{c.Pattern}"));

        if (string.Equals(signature, _featuredCommunitiesSignature, StringComparison.Ordinal))
        {
            return;
        }

        _featuredCommunitiesSignature = signature;

        // Null fields become empty strings before the definitions are built.
        _featuredCommunities = FeaturedCommunities.From(
            communities?.Select(c => new FeaturedCommunityDefinition(
                c.Name ?? "",
                c.GameId ?? "",
                c.Pattern ?? "")));

        _logger.Info(
            _featuredCommunities.Names.Count == 0
                ? "Featured communities: none."
                : "Featured communities: "
                    + string.Join(", ", _featuredCommunities.Names) + ".");
        // Requests a local refilter so the shown rows pick up the new community definitions.
        RequestLocalFilter(false);
    }

    /// <summary>
    /// The answer is computed synchronously and wrapped in a completed task; a token that is
    /// already cancelled throws instead. Isolated builds accept only their own game id, and other
    /// builds accept only the two known ids.
    /// </summary>
    private Task<bool> IsGameEnabledForLauncherAsync(
        string gameId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (ProductProfile.IsIsolatedGameBuild
            && !string.Equals(
                gameId,
                ProductProfile.GameId,
                StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(
            string.Equals(gameId, "dayz", StringComparison.OrdinalIgnoreCase)
            || string.Equals(gameId, "arma3", StringComparison.OrdinalIgnoreCase));
    }

    public async Task RefreshSelectionExperienceAsync()
    {
        // Cancelling the previous run ensures that only the newest selection's results are
        // applied; each run also has its own 30-second timeout.
        _selectionExperienceCts?.Cancel();
        _selectionExperienceCts?.Dispose();
        _selectionExperienceCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = _selectionExperienceCts.Token;

        var row = SelectedServer;
        if (row is null)
        {
            ResetSelectionExperience();
            return;
        }

        var serverId = row.Id;
        IsPreflightLoading = true;
        HasPreflight = false;
        CanPrepareAndLaunch = false;
        PreflightSummary = "Checking " + row.GameName + ", manifest, mods and disk space…";
        LaunchButtonLabel = "Checking…";
        // The rows are cleared before any await so the previous server's results never show beside
        // the new selection.
        PreflightChecks.Clear();
        PlannedMods.Clear();
        ServerChanges.Clear();
        ResetHistory();
        HasVisitBaseline = false;
        ServerChangesSummary = "";
        ModPlanOverflowLabel = "";

        try
        {
            // All three tasks are started before the first await, so they run concurrently.
            var preflightTask = BuildPreflightAsync(row, ct);

            var historyTask = LoadHistorySafeAsync(serverId, ct);
            var visitTask = _visitSnapshots.GetAsync(serverId, ct);
            var preflight = await preflightTask;
            var history = await historyTask;
            var visit = await visitTask;
            // The results are dropped if the run was cancelled or the user moved to another server
            // while it was waiting.
            if (ct.IsCancellationRequested || SelectedServer?.Id != serverId) return;

            // These fields are kept for RestoreBasePreflight and the version gate, which reapply
            // this result later.
            _currentPreflight = preflight;
            _preflightServerId = serverId;
            ApplyPreflight(preflight);
            ApplyHistory(history, row);
            ApplyChanges(row.Server, visit, preflight.WorkshopPlan);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (SelectedServer?.Id != serverId) return;
            _logger.Warn("Selection preflight failed for " + serverId + ": " + ex.Message);
            PreflightSummary = "Readiness check could not be completed.";
            // A failed readiness check still allows joining rather than leaving the button
            // disabled.
            CanPrepareAndLaunch = true;
            LaunchButtonLabel = "Join";
        }
        finally
        {
            // The loading flag is cleared only for the server still selected, so a newer
            // selection's loading indicator is left alone.
            if (SelectedServer?.Id == serverId) IsPreflightLoading = false;
        }
    }

    /// <summary>
    /// Setting the field to null makes the next refresh start without disposing this source a
    /// second time.
    /// </summary>
    public void CancelSelectionExperience()
    {
        _selectionExperienceCts?.Cancel();
        _selectionExperienceCts?.Dispose();
        _selectionExperienceCts = null;
    }
}
