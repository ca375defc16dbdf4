/*
 * Handles three user actions on one selected server row: a deep link, a play command and a
 * refresh. OpenDeepLinkAsync finds or builds a row from the visible list, the cached catalogue
 * or the API, then selects it and hands off to LaunchSelectedAsync. PlaySelectedAsync checks the
 * current preflight result before launching and may store a password that is cleared once the
 * launch finishes. It records a visit only when the launch ends with no error and with the
 * starting-game workshop status. RefreshSelectedAsync queries the server again and keeps the
 * catalogue, saved ids, cache, row and selection in step when the server id changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Infrastructure;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    public async Task OpenDeepLinkAsync(string uri)
    {
        if (!DeepLinkParser.TryParseServerId(uri, out var serverId))
        {
            Error = "Invalid deep link";
            return;
        }

        // The start's load and refresh would otherwise drop an inserted row, its selection and Error.
        await _initialization;

        // An already listed row is only selected. Otherwise a row is inserted at the top of the
        // list and selected.
        var row = Servers.FirstOrDefault(s => s.Id == serverId);
        if (row is null)
        {
            // A catalogue hit launches right away and returns here, so the launch at the end of
            // the method runs only for the listed-row and API paths.
            if (_catalogue.TryGet(serverId, out var cached) && cached is not null)
            {
                var injected = new ServerRowViewModel(cached, _favoriteIds.Contains(cached.Id));
                Servers.Insert(0, injected);
                IsEmpty = false;
                SelectedServer = injected;
                // The ping is started without being awaited, so the launch does not wait for ping
                // results.
                _ = PingVisibleServersAsync();
                await LaunchSelectedAsync();
                return;
            }

            try
            {
                var server = await _api.GetServerAsync(serverId);
                if (server is null)
                {
                    Error = "Server not found for deep link";
                    return;
                }

                var fresh = new ServerRowViewModel(server, _favoriteIds.Contains(server.Id));
                Servers.Insert(0, fresh);
                IsEmpty = false;
                SelectedServer = fresh;
                // Storing the fetched server means a later deep link to the same id is served from
                // the catalogue instead of the API.
                _catalogue.AddOrUpdate(server);
                _ = PingVisibleServersAsync();
            }
            catch (Exception ex)
            {
                Error = $"Deep link failed: {ex.Message}";
                return;
            }
        }
        else
        {
            SelectedServer = row;
        }

        await LaunchSelectedAsync();
    }

    [RelayCommand]
    async Task PlaySelectedAsync()
    {
        var selected = SelectedServer;
        if (selected is null)
            return;

        // Preflight is run again only when none exists or it belongs to a different server than
        // the current selection.
        if (_preflightServerId != selected.Id || _currentPreflight is null)
            await RefreshSelectionExperienceAsync();

        if (_currentPreflight is { CanPrepareAndLaunch: false } preflight)
        {
            // Shows the detail of the first failing check, with a generic message when no failing
            // check has detail.
            Error = preflight.Checks.FirstOrDefault(check => check.State == PreflightCheckState.Blocked)?.Detail ??
                    "Resolve the readiness issues before joining.";
            Status = "Server is not ready to join";
            return;
        }

        var ephemeralPasswordConfigured = false;
        // The password prompt appears only for the arma3 game id, in any letter case, when
        // preflight reported a server-password check. A null result from the prompt means the user
        // cancelled.
        if (string.Equals(selected.GameId, "arma3", StringComparison.OrdinalIgnoreCase)
            && _currentPreflight?.Checks.Any(check => check.Key == "server-password") == true)
        {
            var password = await Arma3PasswordPrompt.ShowAsync(selected.Name);
            if (password is null)
            {
                Status = "Join cancelled";
                return;
            }

            try
            {
                // An ArgumentException here means the password was rejected, and the launch does
                // not start.
                Arma3LocalLaunchSecrets.SetServerPassword(selected.Id, password);
                ephemeralPasswordConfigured = true;
            }
            catch (ArgumentException ex)
            {
                Error = ex.Message;
                Status = "Invalid server password";
                return;
            }
        }

        var visitServer = selected.Server;
        // Captured before the launch from the preflight that allowed it. Invalid items, blank ids
        // and "0" are dropped, then ids are de-duplicated and sorted ordinally. For example,
        // ["200","100","100","0"] becomes ["100","200"]. With no preflight the list is empty.
        var visitWorkshopIds = _currentPreflight?.WorkshopPlan.Items
            .Where(item => item.State != WorkshopModPlanState.Unsupported)
            .Select(item => item.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id) && id != "0")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList()
            ?? [];

        try
        {
            await LaunchSelectedAsync();
        }
        finally
        {
            // Runs even when the launch throws, so the password is never left stored after this
            // method.
            if (ephemeralPasswordConfigured)
                Arma3LocalLaunchSecrets.Clear(selected.Id);
        }

        // Success is judged from state the launch left behind: no error, and a workshop status
        // equal to the starting-game text for this game.
        if (string.IsNullOrWhiteSpace(Error)
            && string.Equals(WorkshopStatus, StartingGameStatus(visitServer.GameId), StringComparison.Ordinal))
        {
            try
            {
                await _visitSnapshots.RecordAsync(
                    new ServerVisitSnapshot(
                        visitServer.Id,
                        visitServer.Name,
                        visitServer.Map,
                        visitServer.MaxPlayers,
                        visitWorkshopIds,
                        DateTimeOffset.UtcNow));
            }
            catch (Exception ex)
            {
                // A failed snapshot write is only logged and does not affect the join.
                _logger.Warn($"Could not record last-played snapshot for {visitServer.Id}: {ex.Message}");
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanRefreshSelected))]
    async Task RefreshSelectedAsync()
    {
        // Prevents overlapping refreshes. A second request while one is running is ignored.
        if (SelectedServer is null || IsRefreshingServer)
            return;

        // The row is captured because SelectedServer can be reassigned further down after an id
        // change.
        var row = SelectedServer;
        IsRefreshingServer = true;
        row.IsRefreshing = true;
        Error = "";
        Status = $"Refreshing “{row.Name}”…";

        try
        {
            // The 20-second limit covers the remote refresh calls only. The cache save uses
            // CancellationToken.None, and the ping has its own 2500 timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var oldServerId = row.Id;
            // Rows that resolve to a query target are refreshed directly, and all others go
            // through the API.
            if (DayZSteamServerBrowser.TryResolveQueryTarget(row.Server, out _, out _))
            {
                var refreshed = await DayZSteamServerBrowser.RefreshAsync(row.Server, cts.Token);
                // The server id can change after a refresh. The old catalogue entry is removed so
                // the server is not listed twice, and saved ids are moved to the new id.
                if (!string.Equals(oldServerId, refreshed.Id, StringComparison.Ordinal))
                    _catalogue.Remove(oldServerId);
                _catalogue.AddOrUpdate(refreshed);
                await MigrateSavedServerIdAsync(oldServerId, refreshed.Id);
                row.ApplyServer(refreshed);
                row.IsFavorite = _favoriteIds.Contains(refreshed.Id);
                await _cache.SaveAsync(_catalogue, CancellationToken.None);
                var refreshedEndpoint = refreshed.Endpoint;
                if (refreshedEndpoint is not null)
                    row.SetPing(await HostPingClient.PingAsync(refreshedEndpoint.Host, 2500));
                else
                    row.SetPing(null);
                await RefreshSelectionExperienceAsync();
                await RefreshDayZUpdateGateAsync();

                // After an id change the list is rebuilt and the row is selected again by its new
                // id. Selection becomes null if the rebuilt list has no such row.
                if (!string.Equals(oldServerId, refreshed.Id, StringComparison.Ordinal))
                {
                    BeginFilterWork();
                    await ApplyCataloguePresentationAsync(updateOptions: false);
                    SelectedServer = Servers.FirstOrDefault(r => r.Id == refreshed.Id);
                }

                Status = $"Updated “{row.Name}” · {row.Players} · {row.ModsLabel}";
                return;
            }

            // The API path reports online state, a mod count and any rules error in the final
            // status line.
            var res = await _api.RefreshServerAsync(oldServerId, cts.Token);
            if (res is null)
            {
                Error = "Refresh returned no data";
                Status = "Server refresh failed";
                return;
            }

            if (!string.Equals(oldServerId, res.Server.Id, StringComparison.Ordinal))
                _catalogue.Remove(oldServerId);

            _catalogue.AddOrUpdate(res.Server);
            await MigrateSavedServerIdAsync(oldServerId, res.Server.Id);
            row.ApplyServer(res.Server);
            row.IsFavorite = _favoriteIds.Contains(res.Server.Id);
            await _cache.SaveAsync(_catalogue, CancellationToken.None);

            var endpoint = res.Server.Endpoint;
            if (endpoint is not null)
                row.SetPing(await HostPingClient.PingAsync(endpoint.Host, 2500));
            else
                row.SetPing(null);

            var onlineDesc = res.Online ? "online" : "offline";
            var rulesNote = string.IsNullOrWhiteSpace(res.RulesError) ? "" : $" · rules: {res.RulesError}";

            if (!string.Equals(oldServerId, res.Server.Id, StringComparison.Ordinal))
            {
                BeginFilterWork();
                await ApplyCataloguePresentationAsync(updateOptions: false);
                SelectedServer = Servers.FirstOrDefault(r => r.Id == res.Server.Id);
            }

            Status = $"Updated “{row.Name}” · {onlineDesc} · {row.Players} · {res.ModCount} mods{rulesNote}";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Status = "Server refresh failed";
            _logger.Error("Server refresh failed", ex);
        }
        finally
        {
            // Both busy flags are reset on every exit path, including the early returns and
            // exceptions.
            row.IsRefreshing = false;
            IsRefreshingServer = false;
        }
    }
}
