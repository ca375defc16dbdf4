/*
 * Builds the join-readiness view for the selected server. A preflight pass runs a fixed series of
 * checks (game enabled, access, player name, install, join data, Workshop mods and disk space) and
 * folds them into a ServerPreflightResult. ApplyPreflight turns that result into check rows, a
 * mod-plan list and launch-button state. ApplyHistory and ApplyChanges render population history
 * and the differences since the last recorded visit. RefreshServerIntelligenceAsync fetches trend
 * data, which the selected range then slices for the chart. Servers whose id parses through
 * TryParseSteamId read join data and mods straight from the server and skip the API history and
 * intelligence calls.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters;
using Launcher.GameAdapters.DayZ;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Runs every check in a fixed order and collects them all, so the user sees each problem at
    /// once rather than only the first. Each check is keyed ("game-enabled", "ownership",
    /// "player-name", "game-install", "manifest", "server-password", "mods", "disk"), and
    /// ApplyPreflight looks checks up by key. Cancellation is never caught here: every catch
    /// filters out OperationCanceledException, so a cancelled token propagates to the caller.
    /// </summary>
    private async Task<ServerPreflightResult> BuildPreflightAsync(
        ServerRowViewModel row,
        CancellationToken ct)
    {
        // blocked only ever moves from false to true. A single Blocked check makes the whole
        // result unjoinable, whatever later checks report.
        var checks = new List<PreflightCheck>();
        var blocked = false;

        var gameId = row.GameId;
        var gameName = row.GameName;
        // Only the API manifest branch can set this, and only for the "arma3" id. The Steam-id
        // branch always leaves it false.
        var passwordRequired = false;

        if (!await IsGameEnabledForLauncherAsync(gameId, ct))
        {
            checks.Add(new PreflightCheck(
                "game-enabled",
                gameName,
                PreflightCheckState.Blocked,
                $"{gameName} is not enabled by the platform configuration."));
            blocked = true;
        }
        else
        {
            checks.Add(new PreflightCheck(
                "game-enabled",
                gameName,
                PreflightCheckState.Passed,
                $"{gameName} is enabled for this launcher."));
        }

        // A null reason means access is allowed. A non-null string is shown to the user unchanged
        // as the detail of the Blocked check.
        var accessBlock = _accessPolicy.GetAccessBlockReason(gameId);

        if (accessBlock is not null)
        {
            checks.Add(new PreflightCheck(
                "ownership",
                $"Steam / {gameName}",
                PreflightCheckState.Blocked,
                accessBlock));
            blocked = true;
        }
        else
        {
            // The passed detail is picked by IsDayZ, so every id other than the one IsDayZ accepts
            // gets the second message.
            checks.Add(new PreflightCheck(
                "ownership",
                $"Steam / {gameName}",
                PreflightCheckState.Passed,
                IsDayZ(gameId)
                    ? "DayZ ownership verified for this launcher session."
                    : "Arma 3 access is validated through the local Steam installation and launch path."));
        }

        if (IsDayZ(gameId))
        {
            // A whitespace-only name counts as missing. On success the detail shows the trimmed
            // name. Games that IsDayZ rejects skip this check entirely and get no "player-name"
            // row.
            if (string.IsNullOrWhiteSpace(SettingsStore.Current.PlayerName))
            {
                checks.Add(new PreflightCheck(
                    "player-name",
                    "Player name",
                    PreflightCheckState.Blocked,
                    "Set your player name in Settings before joining DayZ."));
                blocked = true;
            }
            else
            {
                checks.Add(new PreflightCheck(
                    "player-name",
                    "Player name",
                    PreflightCheckState.Passed,
                    SettingsStore.Current.PlayerName.Trim()));
            }
        }

        // Lower-casing first lets "DayZ" and "dayz" pick the same detector. Any other id gets null
        // and a Blocked install check.
        var installDetector = gameId.ToLowerInvariant() switch
        {
            "dayz" => _joinInstallDetector,
            "arma3" => _joinArma3InstallDetector,
            _ => null
        };
        if (installDetector is null)
        {
            checks.Add(new PreflightCheck(
                "game-install",
                $"{gameName} install",
                PreflightCheckState.Blocked,
                $"DZC does not have an install detector for {gameName}."));
            blocked = true;
        }
        else
        {
            // A null result from DetectAsync means no installation was found. The detail then
            // reports that as a block, not as an error.
            var install = await installDetector.DetectAsync(ct);
            if (install is null)
            {
                checks.Add(new PreflightCheck(
                    "game-install",
                    $"{gameName} + BattlEye",
                    PreflightCheckState.Blocked,
                    $"BattlEye-enabled {gameName} installation was not found in any Steam library."));
                blocked = true;
            }
            else
            {
                checks.Add(new PreflightCheck(
                    "game-install",
                    $"{gameName} + BattlEye",
                    PreflightCheckState.Passed,
                    install.InstallPath));
            }
        }

        LaunchManifest? manifest = null;
        // There are two sources of join data. A Steam-style id builds the manifest locally from
        // the row and the server's mod list. Any other id fetches a manifest from the API and
        // verifies it.
        if (DayZSteamServerBrowser.TryParseSteamId(row.Id, out var address, out var port))
        {
            if (row.Server.Endpoint is null)
            {
                checks.Add(new PreflightCheck(
                    "manifest",
                    "Server join data",
                    PreflightCheckState.Blocked,
                    "This server has no address."));
                blocked = true;
            }
            else
            {
                // Starting from an empty list means a failed mod read still yields a manifest,
                // with zero mods, rather than no manifest at all.
                IReadOnlyList<ModReference> mods = Array.Empty<ModReference>();
                var modsRead = false;
                try
                {
                    mods = await DayZSteamServerBrowser.ReadModsAsync(address, port, ct);
                    modsRead = true;
                    // The mod count is written back into a copy of the row's server and into the
                    // catalogue, so the list shows the count that was just read. This runs only
                    // after a successful read.
                    var refreshedRow = row.Server with
                    {
                        ModCount = mods.Count,
                        Modded = mods.Count > 0
                    };
                    row.ApplyServer(refreshedRow);
                    _catalogue.AddOrUpdate(refreshedRow);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed mod read is logged but does not block. The manifest check still
                    // passes, and its detail records that the list did not answer.
                    _logger.Warn($"Could not read mods for {row.Id}: {ex.Message}");
                }

                manifest = LaunchManifest.ForSteamServer(row.Server, mods);
                var connect = $"{manifest.Fields.Address}:{manifest.Fields.Port}";
                // The "did not answer" wording is matched by ApplyPreflight to tell an unreadable
                // mod list from a vanilla server. Changing this text would make such servers show
                // as vanilla.
                checks.Add(new PreflightCheck(
                    "manifest",
                    "Server join data",
                    PreflightCheckState.Passed,
                    modsRead
                        ? $"{connect} · {mods.Count} workshop mod(s) from the server"
                        : $"{connect} · mod list did not answer"));
            }
        }
        else
        {
            try
            {
                // A null manifest, a failed verification and a game mismatch all throw into the
                // single catch below. All three therefore end in the same Blocked "manifest"
                // check.
                manifest = await _api.GetLaunchManifestAsync(row.Id, ct);
                if (manifest is null) throw new InvalidOperationException("Server did not return a launch manifest.");
                var verifiedManifest = _joinManifestVerifier.Verify(manifest);
                if (!verifiedManifest.Ok)
                    throw new InvalidOperationException(verifiedManifest.Reason ?? "Manifest verification failed.");
                // The comparison ignores case, so a catalogue id of "arma3" matches a manifest id
                // of "ARMA3".
                if (!string.Equals(manifest.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Server game mismatch: catalogue={gameId}, manifest={manifest.GameId}");
                checks.Add(new PreflightCheck(
                    "manifest",
                    "Server join data",
                    PreflightCheckState.Passed,
                    $"Verified · expires {manifest.ExpiresAt.ToLocalTime():HH:mm:ss}"));
                // A password-protected server adds a Warning, not a block. The flag also changes
                // the summary text further down.
                passwordRequired = string.Equals(gameId, "arma3", StringComparison.OrdinalIgnoreCase) &&
                                   manifest.Fields.PasswordRequired;
                if (passwordRequired)
                {
                    checks.Add(new PreflightCheck(
                        "server-password",
                        "Server password",
                        PreflightCheckState.Warning,
                        "This protected Arma 3 server will ask for its password when you press Join. The password is used once and is never saved."));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The detailed reason goes only to the log. The user sees the fixed
                // UserVisibleManifestVerificationError text.
                _logger.Warn($"Launch manifest verification failed for {row.Id}: {ex.Message}");
                checks.Add(new PreflightCheck(
                    "manifest",
                    "Server join data",
                    PreflightCheckState.Blocked,
                    UserVisibleManifestVerificationError));
                blocked = true;
            }
        }

        // Stays Empty when no manifest exists, in which case no "mods" or "disk" check is added at
        // all.
        var workshopPlan = WorkshopModPlan.Empty;
        if (manifest is not null)
        {
            // The Workshop source is chosen from the manifest's game id, not the row's. Unknown
            // ids block with a "mods" check and skip the disk check.
            var content = manifest.GameId.ToLowerInvariant() switch
            {
                "dayz" => _workshop,
                "arma3" => _arma3Workshop,
                _ => null
            };
            if (content is null)
            {
                checks.Add(new PreflightCheck(
                    "mods",
                    "Required mods",
                    PreflightCheckState.Blocked,
                    $"DZC does not have Workshop support for {gameName}."));
                blocked = true;
            }
            else
            {
                workshopPlan = await content.BuildPlanAsync(manifest.Fields.Mods, ct);
                // Precedence is unsupported mods (Blocked), then content needing download or
                // update (Warning), then Passed. A plan with RequiredCount 0 passes as vanilla.
                if (workshopPlan.UnsupportedCount > 0)
                {
                    checks.Add(new PreflightCheck(
                        "mods",
                        "Required mods",
                        PreflightCheckState.Blocked,
                        $"{workshopPlan.UnsupportedCount} required mod(s) use an unsupported provider or invalid Workshop ID."));
                    blocked = true;
                }
                else if (workshopPlan.NeedsPreparation)
                {
                    checks.Add(new PreflightCheck(
                        "mods",
                        "Required mods",
                        PreflightCheckState.Warning,
                        BuildPreparationDetail(workshopPlan)));
                }
                else
                {
                    checks.Add(new PreflightCheck(
                        "mods",
                        "Required mods",
                        PreflightCheckState.Passed,
                        workshopPlan.RequiredCount == 0
                            ? "Vanilla server — no Workshop content required."
                            : $"All {workshopPlan.RequiredCount} required mods are installed and current."));
                }

                // The disk check follows the mod plan. GetValueOrDefault prints "0 B" in the
                // message when free space is null.
                if (!workshopPlan.HasEnoughKnownDiskSpace)
                {
                    checks.Add(new PreflightCheck(
                        "disk",
                        "Disk space",
                        PreflightCheckState.Blocked,
                        $"Need at least {FormatBytes(workshopPlan.KnownDownloadBytes)}; only {FormatBytes(workshopPlan.AvailableDiskBytes.GetValueOrDefault())} is free."));
                    blocked = true;
                }
                else if (workshopPlan.NeedsPreparation)
                {
                    // Example: 150 MB of known downloads, two items without a remote size and 40
                    // GB free gives the detail "150 MB · 2 item(s) have unknown remote size · 40
                    // GB free on the Workshop drive".
                    var size = workshopPlan.KnownDownloadBytes > 0
                        ? FormatBytes(workshopPlan.KnownDownloadBytes)
                        : "unknown download size";
                    var unknown = workshopPlan.UnknownDownloadSizeCount > 0
                        ? $" · {workshopPlan.UnknownDownloadSizeCount} item(s) have unknown remote size"
                        : "";
                    // Unknown rather than Passed when free space could not be read, since the size
                    // comparison could not really be made.
                    checks.Add(new PreflightCheck(
                        "disk",
                        "Disk space",
                        workshopPlan.AvailableDiskBytes is null
                            ? PreflightCheckState.Unknown
                            : PreflightCheckState.Passed,
                        $"{size}{unknown} · {FormatAvailableDisk(workshopPlan.AvailableDiskBytes)}"));
                }
                else
                {
                    checks.Add(new PreflightCheck(
                        "disk",
                        "Disk space",
                        PreflightCheckState.Passed,
                        FormatAvailableDisk(workshopPlan.AvailableDiskBytes)));
                }
            }
        }

        // This is true only when nothing blocks and nothing needs downloading. A plan that needs
        // preparation therefore sets it false even though the server is not blocked.
        var canPrepareAndLaunch = !blocked && !workshopPlan.NeedsPreparation;
        // Summary precedence is blocked, then preparation needed, then password prompt, then plain
        // ready.
        var summary = blocked
            ? "Resolve the blocked checks before joining."
            : workshopPlan.NeedsPreparation
                ? $"DZC can prepare the required Workshop content, then launch {gameName}."
                : passwordRequired
                    ? $"Ready to join {gameName}; the server password will be requested at launch."
                    : $"Ready to join {gameName}.";

        // Two flags are passed: !blocked says no check blocked, and canPrepareAndLaunch
        // additionally requires a plan with nothing to prepare.
        return new ServerPreflightResult(
            row.Id,
            checks,
            workshopPlan,
            !blocked,
            canPrepareAndLaunch,
            summary);
    }

    /// <summary>
    /// Returns null instead of throwing for every failure except cancellation. Null makes
    /// ApplyHistory fall back to placeholders.
    /// </summary>
    private async Task<ServerHistory?> LoadHistorySafeAsync(string serverId, CancellationToken ct)
    {
        if (DayZSteamServerBrowser.TryParseSteamId(serverId, out _, out _))
        {
            // Steam-style ids have no API history, so they return null without a request.
            return null;
        }

        try
        {
            // 168 hours is 7 days, which matches the Last7Days window and the 7-day chart that
            // ApplyHistory draws.
            return await _api.GetServerHistoryAsync(serverId, hours: 168, ct);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled selection is not logged and shown as missing history.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not load history for {serverId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Replaces all preflight-bound state from one result. Rows are cleared before being refilled,
    /// so repeated calls never duplicate checks.
    /// </summary>
    private void ApplyPreflight(ServerPreflightResult preflight)
    {
        PreflightChecks.Clear();
        foreach (var check in preflight.Checks)
            PreflightChecks.Add(new PreflightCheckRowViewModel(check));

        PreflightSummary = preflight.Summary;
        HasPreflight = true;
        CanPrepareAndLaunch = preflight.CanPrepareAndLaunch;
        LaunchButtonLabel = !preflight.CanPrepareAndLaunch
            ? "Resolve issues"
            : preflight.WorkshopPlan.NeedsPreparation
                ? "Prepare & Join"
                : "Join";

        var plan = preflight.WorkshopPlan;
        // HasModPlan depends only on RequiredCount. A zero-mod plan takes the early-return branch
        // below and clears the planned-mod rows.
        HasModPlan = plan.RequiredCount > 0;
        ShowVanillaNote = false;

        if (!HasModPlan)
        {
            // A verified zero-mod server and an unavailable A2S_RULES mod list look
            // identical in the plan (0 required mods). The preflight check names the
            // difference: 'Mod list did not answer' means we could not ask, not that
            // there are none — never claim "Vanilla server" over that case.
            var unanswered = preflight.Checks.Any(check =>
                check.Key == "manifest" &&
                check.Detail.Contains("did not answer", StringComparison.Ordinal));
            ModPlanSummary = unanswered ? "Mod list did not answer" : "Vanilla server";
            ModDownloadSizeLabel = unanswered
                ? "Workshop mods could not be read from this server."
                : "No Workshop downloads required";
            // The vanilla note is shown only when the mod list really answered with no mods.
            ShowVanillaNote = !unanswered;
            PlannedMods.Clear();
            ModPlanOverflowLabel = "";
            return;
        }

        // Example: 10 installed, 3 missing and 1 outdated gives "10 ready · 3 missing · 1 update".
        ModPlanSummary = $"{plan.InstalledCount} ready · {plan.MissingCount} missing · {plan.UpdateCount} update";
        // The size line appears only when preparation is needed. A zero known size means Steam
        // reported no sizes, not a free download.
        ModDownloadSizeLabel = plan.NeedsPreparation
            ? plan.KnownDownloadBytes > 0
                ? $"Known download: {FormatBytes(plan.KnownDownloadBytes)}"
                : "Download size is not available from Steam yet"
            : "Everything is current";

        // Show at most 12 rows. Mods that are not yet installed come first;
        // within each group the load order is kept.
        var orderedItems = plan.Items
            .OrderBy(item => item.State == WorkshopModPlanState.Installed ? 1 : 0)
            .ThenBy(item => item.LoadOrder)
            .ToList();
        PlannedMods.Clear();
        foreach (var item in orderedItems.Take(12))
            PlannedMods.Add(new WorkshopPlanRowViewModel(item));
        // Example: 15 required mods show 12 rows and "+3 more required mods". At 12 or fewer the
        // label is empty.
        ModPlanOverflowLabel = orderedItems.Count > 12
            ? $"+{orderedItems.Count - 12} more required mods"
            : "";
    }

    /// <summary>
    /// Fills the 7-day history panel. The current player count always comes from the row, even when
    /// history is missing.
    /// </summary>
    private void ApplyHistory(ServerHistory? history, ServerRowViewModel row)
    {
        // A history with no samples in 7 days is treated like no history at all.
        if (history is null || history.Last7Days.SampleCount == 0)
        {
            ResetHistory();
            ServerHistoryCurrentPlayersLabel = row.Players;
            return;
        }

        HasServerHistory = true;
        var window = history.Last24Hours;
        var week = history.Last7Days;
        var chartWindowEnd = history.GeneratedAt;
        // The chart window ends at the history's GeneratedAt, not the local clock, so the
        // right-hand "Now" edge matches the data.
        var chartWindowStart = chartWindowEnd.AddDays(-7);
        var sparkline = PopulationHistoryGraph.BucketPlayers(
            history.Points,
            chartWindowStart,
            chartWindowEnd,
            desiredBuckets: 48);
        // With no buckets the maximum falls back to MaxPlayers, and it is never below 1. Example:
        // MaxPlayers 60 and a bucket peak of 72 give a scale of 72 and a middle label of 36.
        var chartMaximum = Math.Max(1, sparkline.Count == 0 ? row.Server.MaxPlayers : sparkline.Max());
        var graphScaleMax = Math.Max(row.Server.MaxPlayers, chartMaximum);
        var busyHour = week.BusiestHourUtc is { } hour
            ? DateTime.UtcNow.Date.AddHours(hour).ToLocalTime().ToString("HH:mm")
            : null;

        ServerHistoryCurrentPlayersLabel = row.Players;
        ServerHistoryAverage24hLabel = FormatPlayers(window.AveragePlayers);
        ServerHistoryPeak24hLabel = FormatPlayers(window.PeakPlayers);
        ServerHistoryAvailability7dLabel = week.AvailabilityPercent is { } availability
            ? $"{availability:0.#}%"
            : "—";
        ServerHistoryBusiestHourLabel = busyHour is null ? "—" : $"around {busyHour}";
        ServerHistoryGraphTopLabel = graphScaleMax.ToString();
        // Math.Round rounds halves to even: a scale of 75 gives 37.5, which becomes "38", while 73
        // gives 36.5, which becomes "36".
        ServerHistoryGraphMiddleLabel = Math.Round(graphScaleMax / 2d).ToString("0");
        ServerHistoryGraphBottomLabel = "0";
        ServerHistoryGraphLeftLabel = "7d ago";
        ServerHistoryGraphRightLabel = "Now";
        // The view receives the buckets as one comma-separated string, for example "3,5,8".
        ServerHistorySparkline = string.Join(",", sparkline);
        ServerHistorySummary = window.SampleCount > 0
            ? $"24h average {FormatPlayers(window.AveragePlayers)} players · peak {FormatPlayers(window.PeakPlayers)}"
            : "No samples in the last 24 hours";
        var availabilityText = week.AvailabilityPercent is { } weekAvailability
            ? $"{weekAvailability:0.#}% availability"
            : "availability unknown";
        var peakHourText = busyHour is null ? "peak hour unknown" : $"usually busiest around {busyHour}";
        ServerHistorySubline = $"7d {availabilityText} · {peakHourText}";

        // The last entry of CapacityChanges is the one shown. An empty list gives the "no recent
        // change" text.
        var latestChange = history.CapacityChanges.LastOrDefault();
        CapacityChangeLabel = latestChange is null
            ? "No recent capacity change detected."
            : $"Capacity changed {latestChange.From} → {latestChange.To} · {FormatAge(latestChange.At)}";
    }

    /// <summary>
    /// Compares the server now against the snapshot stored at the last visit and lists each
    /// difference as a line of text.
    /// </summary>
    private void ApplyChanges(
        ServerSummary current,
        ServerVisitSnapshot? previous,
        WorkshopModPlan currentPlan)
    {
        ServerChanges.Clear();
        // With no snapshot there is nothing to compare, so the list stays empty and only the
        // explanatory summary shows.
        if (previous is null)
        {
            HasVisitBaseline = false;
            ServerChangesSummary = "Changes will appear after your first successful join.";
            return;
        }

        HasVisitBaseline = true;
        ServerChangesSummary = $"Since you played {FormatAge(previous.RecordedAt)}";

        // Name changes are compared case-sensitively, while the map comparison ignores case, so
        // "Chernarus" versus "chernarus" is not reported.
        if (!string.Equals(previous.Name, current.Name, StringComparison.Ordinal))
            ServerChanges.Add($"Server name changed: {previous.Name} → {current.Name}");
        if (!string.Equals(previous.Map, current.Map, StringComparison.OrdinalIgnoreCase))
            ServerChanges.Add($"Map changed: {previous.Map} → {current.Map}");
        if (previous.MaxPlayers != current.MaxPlayers)
            ServerChanges.Add($"Max players changed: {previous.MaxPlayers} → {current.MaxPlayers}");

        // Both sides become sets, so duplicate ids count once. Current ids exclude unsupported
        // items, blanks and "0".
        var oldMods = previous.WorkshopModIds.ToHashSet(StringComparer.Ordinal);
        var newMods = currentPlan.Items
            .Where(item => item.State != WorkshopModPlanState.Unsupported)
            .Select(item => item.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id) && id != "0")
            .ToHashSet(StringComparer.Ordinal);
        // Example: old {A,B,C} and new {B,C,D,E} give "+2 required mods" and "−1 required mod".
        var added = newMods.Except(oldMods).Count();
        var removed = oldMods.Except(newMods).Count();
        if (added > 0) ServerChanges.Add($"+{added} required mod{(added == 1 ? "" : "s")}");
        if (removed > 0) ServerChanges.Add($"−{removed} required mod{(removed == 1 ? "" : "s")}");

        // The placeholder line is added only when no name, map, capacity or mod difference was
        // found.
        if (ServerChanges.Count == 0)
            ServerChanges.Add("No server or mod changes detected.");
    }

    /// <summary>
    /// Clears the cached preflight and every selection-bound value so that a new selection starts
    /// from placeholders. Intelligence state is reset separately by ResetServerIntelligence.
    /// </summary>
    private void ResetSelectionExperience()
    {
        _currentPreflight = null;
        _preflightServerId = null;
        IsPreflightLoading = false;
        HasPreflight = false;
        CanPrepareAndLaunch = false;
        PreflightSummary = "Select a server to check readiness.";
        HasModPlan = false;
        HasVisitBaseline = false;
        PreflightChecks.Clear();
        PlannedMods.Clear();
        ServerChanges.Clear();
        LaunchButtonLabel = "Join";
        ResetHistory();
    }

    /// <summary>
    /// The graph labels keep a bottom of "0" and generic edge captions. ApplyHistory overwrites
    /// them with "7d ago" and "Now" once data exists.
    /// </summary>
    private void ResetHistory()
    {
        HasServerHistory = false;
        ServerHistorySummary = "No history collected yet.";
        ServerHistorySubline = "";
        ServerHistorySparkline = "";
        ServerHistoryCurrentPlayersLabel = "—";
        ServerHistoryAverage24hLabel = "—";
        ServerHistoryPeak24hLabel = "—";
        ServerHistoryAvailability7dLabel = "—";
        ServerHistoryBusiestHourLabel = "—";
        ServerHistoryGraphTopLabel = "—";
        ServerHistoryGraphMiddleLabel = "—";
        ServerHistoryGraphBottomLabel = "0";
        ServerHistoryGraphLeftLabel = "Oldest";
        ServerHistoryGraphRightLabel = "Now";
        CapacityChangeLabel = "";
    }

    /// <summary>
    /// Example: 2 missing and 1 outdated gives "2 missing · 1 need update". When both counts are
    /// zero it returns an empty string.
    /// </summary>
    private static string BuildPreparationDetail(WorkshopModPlan plan)
    {
        var parts = new List<string>();
        if (plan.MissingCount > 0) parts.Add($"{plan.MissingCount} missing");
        if (plan.UpdateCount > 0) parts.Add($"{plan.UpdateCount} need update");
        return string.Join(" · ", parts);
    }

    private static string FormatAvailableDisk(long? bytes) =>
        bytes is { } value
            ? $"{FormatBytes(value)} free on the Workshop drive"
            : "Free space could not be determined";

    /// <summary>
    /// Values under 1024 print as whole bytes, negatives included. Otherwise the value is divided
    /// by 1024 until it is below 1024 or reaches TB. Example: 5,000,000 becomes 4882.8 KB, then 4.8
    /// MB, so it prints "4.8 MB". Values at or above 1024 TB stay in TB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Math.Round rounds halves to even, so an average of 2.5 shows "2" and 3.5 shows "4". Null
    /// shows a dash.
    /// </summary>
    private static string FormatPlayers(double? value) =>
        value is { } number ? Math.Round(number).ToString("0") : "—";

    private static string FormatPlayers(int? value) => value?.ToString() ?? "—";

    /// <summary>
    /// Future timestamps give a negative age and show "just now". Examples: 90 seconds gives "1m
    /// ago", 25 hours gives "1d ago", and 30 days or more falls back to a local date.
    /// </summary>
    private static string FormatAge(DateTimeOffset timestamp)
    {
        var age = DateTimeOffset.UtcNow - timestamp;
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{Math.Max(1, (int)age.TotalMinutes)}m ago";
        if (age.TotalDays < 1) return $"{Math.Max(1, (int)age.TotalHours)}h ago";
        if (age.TotalDays < 30) return $"{Math.Max(1, (int)age.TotalDays)}d ago";
        return timestamp.ToLocalTime().ToString("d MMM yyyy");
    }

    /// <summary>
    /// Only the newest call's results can reach the view. Each call cancels the previous request,
    /// and results are dropped if the selection changed during the await.
    /// </summary>
    public async Task RefreshServerIntelligenceAsync()
    {
        _serverIntelligenceCts?.Cancel();
        _serverIntelligenceCts?.Dispose();
        // Every request gets a 20-second limit. A timeout raises OperationCanceledException and is
        // ignored like any other cancellation, leaving the current values in place.
        _serverIntelligenceCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var ct = _serverIntelligenceCts.Token;
        var serverId = SelectedServer?.Id;
        // No selection, or a Steam-style id, means there is no API intelligence, so the panel is
        // reset instead.
        if (string.IsNullOrWhiteSpace(serverId) ||
            DayZSteamServerBrowser.TryParseSteamId(serverId, out _, out _))
        {
            ResetServerIntelligence();
            return;
        }

        try
        {
            var intelligence = await _api.GetServerIntelligenceAsync(serverId, ct);
            if (ct.IsCancellationRequested || SelectedServer?.Id != serverId) return;
            ApplyServerIntelligence(intelligence);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure for a server that is no longer selected is dropped silently, so it cannot
            // clear the new server's panel.
            if (SelectedServer?.Id != serverId) return;
            _logger.Warn($"Could not load server intelligence for {serverId}: {ex.Message}");
            ResetServerIntelligence();
        }
    }

    /// <summary>
    /// The RelayCommand generator exposes this as SetIntelligenceRangeCommand. It does nothing
    /// while no intelligence is loaded.
    /// </summary>
    [RelayCommand]
    private void SetIntelligenceRange(string range)
    {
        if (_serverIntelligence is null) return;
        // Any unrecognised range, including null, falls back to "24h".
        _serverIntelligenceRange = range switch
        {
            "7d" => "7d",
            "30d" => "30d",
            _ => "24h"
        };
        UpdateIntelligenceRange();
    }

    /// <summary>
    /// The data is stored before it is checked. When the 30-day window has no samples, the reset
    /// below sets the field back to null.
    /// </summary>
    private void ApplyServerIntelligence(ServerIntelligence? intelligence)
    {
        _serverIntelligence = intelligence;
        if (intelligence is null || intelligence.Last30Days.SampleCount == 0)
        {
            ResetServerIntelligence();
            return;
        }

        HasServerIntelligence = true;
        Intelligence24HourSummary = WindowSummary("24h", intelligence.Last24Hours);
        Intelligence7DaySummary = WindowSummary("7d", intelligence.Last7Days);
        Intelligence30DaySummary = WindowSummary("30d", intelligence.Last30Days);
        // Trend values other than "rising", "falling" and "steady" all read as needing more
        // samples.
        IntelligenceCurrentSummary = intelligence.Current.Trend switch
        {
            "rising" => "Population rising",
            "falling" => "Population falling",
            "steady" => "Population steady",
            _ => "Trend needs more samples"
        };
        IntelligenceTypicalSummary = BuildTypicalSummary(intelligence.Current);
        IntelligenceTrackingSummary = intelligence.CollectedSince is { } since
            ? $"Tracking since {since.ToLocalTime():d MMM yyyy HH:mm}"
            : "History collection has just started";
        // The currently chosen range is kept across refreshes. It returns to "24h" only through
        // ResetServerIntelligence or SetIntelligenceRange.
        UpdateIntelligenceRange();
    }

    /// <summary>
    /// Keeps the three toggle flags and the chart points consistent with _serverIntelligenceRange.
    /// Any value other than "7d" or "30d" shows the 24-hour points.
    /// </summary>
    private void UpdateIntelligenceRange()
    {
        if (_serverIntelligence is null)
        {
            IntelligenceChartPoints = Array.Empty<ServerHistoryPoint>();
            return;
        }

        IsIntelligence24Hours = _serverIntelligenceRange == "24h";
        IsIntelligence7Days = _serverIntelligenceRange == "7d";
        IsIntelligence30Days = _serverIntelligenceRange == "30d";
        IntelligenceChartPoints = _serverIntelligenceRange switch
        {
            "7d" => _serverIntelligence.Last7DayPoints,
            "30d" => _serverIntelligence.Last30DayPoints,
            _ => _serverIntelligence.Last24HourPoints
        };
    }

    /// <summary>
    /// Returns the range to "24h" with its toggle set, so the next loaded server opens on the
    /// 24-hour view.
    /// </summary>
    private void ResetServerIntelligence()
    {
        _serverIntelligence = null;
        HasServerIntelligence = false;
        Intelligence24HourSummary = "";
        Intelligence7DaySummary = "";
        Intelligence30DaySummary = "";
        IntelligenceCurrentSummary = "";
        IntelligenceTypicalSummary = "";
        IntelligenceTrackingSummary = "";
        IntelligenceChartPoints = Array.Empty<ServerHistoryPoint>();
        _serverIntelligenceRange = "24h";
        IsIntelligence24Hours = true;
        IsIntelligence7Days = false;
        IsIntelligence30Days = false;
    }

    /// <summary>
    /// Example: average 12.34, peak 20 and 98.76% availability in the "7d" window give "7d · 12.3
    /// avg · 20 peak · 98.8% online". A window with no samples reads "collecting data".
    /// </summary>
    private static string WindowSummary(string label, ServerIntelligenceWindow window)
    {
        if (window.SampleCount == 0) return $"{label} · collecting data";
        var average = window.AveragePlayers is { } averageValue ? $"{averageValue:0.#} avg" : "avg unknown";
        var peak = window.PeakPlayers is { } peakValue ? $"{peakValue} peak" : "peak unknown";
        var availability = window.AvailabilityPercent is { } availabilityValue ? $"{availabilityValue:0.#}% online" : "availability unknown";
        return $"{label} · {average} · {peak} · {availability}";
    }

    /// <summary>
    /// Compares the current player count with what the server usually has at this hour. Example:
    /// 30 players against a typical 20.4 gives "30 now · usually ~20 at this hour"; without a
    /// typical value it reads "30 now · typical population unknown".
    /// </summary>
    private static string BuildTypicalSummary(ServerIntelligenceCurrent current) =>
        current.TypicalPlayersThisHour is { } typical
            ? $"{current.Players} now · usually ~{Math.Round(typical):0} at this hour"
            : $"{current.Players} now · typical population unknown";
}
