/*
 * Drives ServersViewModel headlessly under Avalonia, either over a fixed catalogue or refreshed
 * from the API fixture, whose base URL the constructor sets. The constructor also saves a player
 * name. Dispose restores the settings, both environment variables and the Steam copy, so tests
 * that repoint the API or the Steam master leave nothing behind. Tests in the "SteamPath"
 * collection never run at the same time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Launcher.Infrastructure;
using Xunit;

namespace Launcher.Desktop.Tests;

/// <summary>
/// The Servers page's view model: filters over a fixed catalogue (SetShowcaseCatalogue), and selection, preflight,
/// history, sync, cache, pings, refresh, the DayZ version gate and the Steam fallback against the PlatformApi stand-in and a copy of stubs/steam.
/// </summary>
[Collection("SteamPath")]
public sealed class ServersViewModelTests : IClassFixture<PlatformApiClientTests.StandIn>, IDisposable
{
    /// <summary>
    /// Every variable a test may change must be listed here so Dispose can put it back.
    /// </summary>
    private static readonly string[] Variables = ["LAUNCHER_API_URL", "LAUNCHER_STEAM_MASTER"];
    /// <summary>
    /// Captured before the constructor runs, and matched to Variables by index.
    /// </summary>
    private readonly string?[] _previous = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly SteamCopy _steam = new();
    private readonly LauncherSettingsStore _settings;
    /// <summary>
    /// The settings as they were before the constructor saved a player name; Dispose saves them
    /// back.
    /// </summary>
    private readonly LauncherSettings _savedSettings;

    public ServersViewModelTests(PlatformApiClientTests.StandIn api)
    {
        TestEnvironment.Init();
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", api.BaseUrl);
        _settings = new LauncherSettingsStore();
        _savedSettings = _settings.Current;
        _settings.Save(_savedSettings with { PlayerName = "Survivor" });
    }

    public void Dispose()
    {
        _settings.Save(_savedSettings);
        for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
        _steam.Dispose();
    }

    /// <summary>
    /// Passes initialize: false, so each test using this must call RefreshCommand or
    /// SetShowcaseCatalogue itself. The deep-link and offline tests instead construct without it
    /// and wait for the start-up load.
    /// </summary>
    private ServersViewModel New(LauncherAccessPolicy? policy = null) =>
        new(_settings, null, policy ?? LauncherAccessPolicy.Full, initialize: false);

    private static string[] Ids(ServersViewModel vm) => vm.Servers.Select(r => r.Id).ToArray();

    /// <summary>
    /// Polls until the row ids match in this exact order; calling it with no ids waits for an empty
    /// list.
    /// </summary>
    private static Task UntilRows(ServersViewModel vm, params string[] ids) =>
        TestEnvironment.Until(() => Ids(vm).SequenceEqual(ids), () => $"rows [{string.Join(",", Ids(vm))}], expected [{string.Join(",", ids)}]");

    /// <summary>
    /// Max players is always 60 and the modded flag follows mods &gt; 0, so "mods: 0" means
    /// vanilla.
    /// </summary>
    private static ServerSummary S(string id, string name, string map, string region, int players, int mods = 0,
        string game = "dayz", bool official = false, bool verified = false, bool passworded = false, bool secure = false,
        bool battlEye = false, bool firstPerson = false) =>
        new(id, game, name, map, region, players, 60, null, mods, mods > 0, official, verified, passworded, secure, battlEye, firstPerson);

    /// <summary>
    /// c is passworded and full at 60/60 and d is Arma 3, so the defaults (DayZ only, passworded
    /// hidden) leave a and b. Sorted by players the DayZ rows are c 60, a 30, b 0.
    /// </summary>
    private static readonly ServerSummary[] Catalogue =
    [
        S("a", "Alpha", "sakhal", "NA", 30, mods: 3, secure: true, battlEye: true),
        S("b", "Bravo", "livonia", "ASIA", 0, official: true, secure: true, firstPerson: true),
        S("c", "Charlie", "chernarusplus", "EU", 60, mods: 1, verified: true, passworded: true),
        S("d", "Delta", "Altis", "EU", 5, game: "arma3"),
    ];

    [AvaloniaFact]
    public async Task EachFilterSortAndSearch_NarrowsOrOrdersTheRows_AndCountsAsOneActiveFilter()
    {
        using var vm = New();
        vm.SetShowcaseCatalogue(Catalogue);
        Assert.Equal(["a", "b"], Ids(vm)); // passworded servers are hidden by default
        // The default that hides passworded servers already counts as one filter.
        Assert.Equal("1 active filter", vm.ActiveFilterLabel);

        (Action<ServersViewModel> Set, string[] Rows)[] cases =
        [
            (v => v.SelectedRegion = "ASIA", ["b"]),
            (v => v.SelectedMap = "sakhal", ["a"]),
            (v => v.SelectedServerType = "Vanilla", ["b"]),
            (v => v.SelectedServerType = "Modded", ["c", "a"]),
            (v => v.SelectedListing = "Official", ["b"]),
            (v => v.SelectedListing = "Community", ["c", "a"]),
            (v => v.HasPlayersOnly = true, ["c", "a"]),
            (v => v.HasAvailableSlotsOnly = true, ["a", "b"]),
            (v => v.VerifiedOnly = true, ["c"]),
            (v => v.HidePassworded = true, ["a", "b"]),
            (v => v.SecureOnly = true, ["a", "b"]),
            (v => v.BattlEyeOnly = true, ["a"]),
            (v => v.FirstPersonOnly = true, ["b"]),
            (v => v.SelectedGame = "Arma 3", ["d"]),
            (v => v.SelectedGame = "All games", ["c", "a", "d", "b"]),
            (v => v.Search = "char", ["c"]),
            (v => v.SelectedSort = "Name", ["a", "b", "c"]),
            (v => v.SelectedSort = "Map", ["c", "b", "a"]),
            (v => v.SelectedSort = "Region", ["b", "c", "a"]),
            (v => v.SelectedSort = "Mods", ["a", "c", "b"]),
        ];
        // Each case starts from a cleared state, so exactly one setting is active when the count
        // is checked.
        foreach (var (set, rows) in cases)
        {
            vm.ClearFiltersCommand.Execute(null);
            await UntilRows(vm, "c", "a", "b"); // cleared: DayZ only, by players
            // Clearing also lifts the passworded default, which is why c comes back.
            Assert.Equal("0 active filters", vm.ActiveFilterLabel);
            set(vm);
            // Sorts order the DayZ rows by name (Alpha, Bravo, Charlie), by map (chernarusplus,
            // livonia, sakhal), by region (ASIA, EU, NA), or by mods descending (3, 1, 0). "All
            // games" adds d between a (30 players) and b (0).
            await UntilRows(vm, rows);
            Assert.Equal(1, vm.ActiveFilterCount);
        }

        // The loop ends with the Mods sort still set, so adding EU makes two filters. Only c is in
        // EU among the DayZ rows.
        vm.SelectedRegion = "EU";
        await UntilRows(vm, "c");
        Assert.Equal("2 active filters", vm.ActiveFilterLabel);
        vm.ClearFiltersCommand.Execute(null);
        await UntilRows(vm, "c", "a", "b");
        Assert.False(vm.HasActiveFilters);
    }

    [AvaloniaFact]
    public async Task FavoritesView_ListsToggledFavorites_AndSaysSoWhenEmpty()
    {
        using var vm = New();
        vm.SetShowcaseCatalogue(Catalogue);
        vm.ClearFiltersCommand.Execute(null); // with passworded servers hidden, an empty view reads "No matching servers"
        await UntilRows(vm, "c", "a", "b");
        vm.SelectedServer = vm.Servers.Single(r => r.Id == "b");

        // The favourite toggle acts on the selected row, here b.
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);
        vm.SetViewCommand.Execute("Favorites");

        await UntilRows(vm, "b");
        Assert.True(vm.Servers[0].IsFavorite);
        Assert.Equal("Unfavorite", vm.FavoriteButtonLabel);
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);
        await UntilRows(vm);
        // The empty-state title depends on the view: here it reads for Favorites.
        Assert.Equal("No favorites yet", vm.EmptyTitle);
    }

    [AvaloniaFact]
    public void Rows_AreCappedAt8000()
    {
        using var vm = New();
        // 8001 rows are given, but the list shows at most 8000.
        vm.SetShowcaseCatalogue(Enumerable.Range(0, 8001).Select(i => S("s" + i, "Server " + i, "chernarusplus", "EU", i % 60)).ToList());

        Assert.Equal(8000, vm.Servers.Count);
    }

    [AvaloniaFact]
    public async Task Refresh_PromotesFeaturedCommunitiesUnfiltered_AndRecentViewKeepsJoinOrder()
    {
        var recents = new RecentServersStore();
        // The recent-servers list is real stored data, so it is read first and written back in the
        // finally block.
        var saved = await recents.LoadAsync();
        try
        {
            using var vm = New();
            await vm.RefreshCommand.ExecuteAsync(null);

            // The stand-in's config features "Rearmed*" for DayZ; those rows lead, by players.
            Assert.Equal(["dz-eu-001", "dz-asia-017", "dz-eu-002", "dz-na-003"], vm.Servers.TakeWhile(r => r.IsFeatured).Select(r => r.Id));
            // Promotion stops after the first four rows; no featured row appears further down.
            Assert.DoesNotContain(vm.Servers.Skip(4), r => r.IsFeatured);
            // Any active filter turns promotion off, so no row is marked featured while
            // VerifiedOnly is on.
            vm.VerifiedOnly = true;
            await TestEnvironment.Until(() => vm.Servers.Count > 0 && vm.Servers.All(r => !r.IsFeatured), () => "still featured");
            vm.VerifiedOnly = false;

            // Deliberately not in name order, so the check below shows the Recent view ignores the
            // Name sort.
            string[] order = ["dz-sa-015", "dz-eu-002", "dz-eu-001"];
            await recents.SaveAsync(order);
            vm.SelectedView = "Recent";
            vm.SelectedSort = "Name";
            await vm.RefreshCommand.ExecuteAsync(null);

            await UntilRows(vm, order);
            // The sort control is disabled in the Recent view.
            Assert.False(vm.IsSortEnabled);
            Assert.Equal(2, vm.ActiveFilterCount); // the view and hidden passworded servers; the sort does not count
        }
        finally
        {
            await recents.SaveAsync(saved);
        }
    }

    /// <summary>A view model refreshed from the stand-in with the row selected and its readiness checked.</summary>
    private async Task<ServersViewModel> SelectAsync(string serverId, LauncherAccessPolicy? policy = null)
    {
        var vm = New(policy);
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SelectedServer = vm.Servers.Single(r => r.Id == serverId);
        await vm.RefreshSelectionExperienceAsync();
        return vm;
    }

    [AvaloniaFact]
    public async Task Preflight_BrowseOnly_BlocksOwnership()
    {
        // A policy that only allows browsing DayZ blocks the ownership check, so the launch button
        // asks to resolve issues instead.
        using var vm = await SelectAsync("dz-sa-015", LauncherAccessPolicy.BrowseOnlyFor("dayz"));

        Assert.Equal(PreflightCheckState.Blocked, vm.PreflightChecks.Single(c => c.Label == "Steam / DayZ").State);
        Assert.Equal("Resolve issues", vm.LaunchButtonLabel);
        Assert.False(vm.CanPrepareAndLaunch);
    }

    [AvaloniaFact]
    public async Task Preflight_VanillaIsReadyToJoin_ModdedOffersToPrepare()
    {
        using var vm = await SelectAsync("dz-sa-015");

        Assert.NotEmpty(vm.PreflightChecks);
        Assert.All(vm.PreflightChecks, c => Assert.Equal(PreflightCheckState.Passed, c.State));
        Assert.Equal("Join", vm.LaunchButtonLabel);
        Assert.True(vm.CanPrepareAndLaunch);
        // dz-sa-015 has no mods, so every check passes and the button is a plain Join.
        Assert.Equal("Vanilla server", vm.ModPlanSummary);

        vm.SelectedServer = vm.Servers.Single(r => r.Id == "dz-eu-010");
        await vm.RefreshSelectionExperienceAsync();

        Assert.Equal("Prepare & Join", vm.LaunchButtonLabel);
        Assert.True(vm.CanPrepareAndLaunch);
        // Missing mods are a warning, not a block: the button becomes "Prepare & Join" and
        // launching stays possible, with three mods planned.
        Assert.Equal(PreflightCheckState.Warning, vm.PreflightChecks.Single(c => c.Label == "Required mods").State);
        Assert.Equal(3, vm.PlannedMods.Count);

        // A version check that answers before the next server's readiness does not bring back this server's result.
        vm.SelectedServer = vm.Servers.Single(r => r.Id == "dz-sa-015");
        await vm.RefreshDayZUpdateGateAsync();
        Assert.Equal("Join", vm.LaunchButtonLabel);
    }

    [AvaloniaFact]
    public async Task Selection_ShowsHistory_ChangesSinceTheLastVisit_AndTheIntelligenceRange()
    {
        using var vm = await SelectAsync("dz-eu-001");

        Assert.True(vm.HasServerHistory);
        Assert.StartsWith("24h average", vm.ServerHistorySummary);
        Assert.Equal("7d ago", vm.ServerHistoryGraphLeftLabel);
        // No visit snapshot exists yet, so there is no baseline to compare against.
        Assert.False(vm.HasVisitBaseline);
        Assert.Equal("Changes will appear after your first successful join.", vm.ServerChangesSummary);

        var row = vm.SelectedServer!;
        // The recorded visit differs from the server now: map livonia instead of chernarusplus,
        // and one mod instead of the four the API reports for this server, hence "+3 required
        // mods".
        await new ServerVisitSnapshotStore().RecordAsync(new ServerVisitSnapshot(row.Id, row.Name, "livonia", row.Server.MaxPlayers,
            ["1559212036"], DateTimeOffset.UtcNow.AddHours(-2)));
        await vm.RefreshSelectionExperienceAsync();

        Assert.Equal("Since you played 2h ago", vm.ServerChangesSummary);
        Assert.Equal(["Map changed: livonia → chernarusplus", "+3 required mods"], vm.ServerChanges);

        await vm.RefreshServerIntelligenceAsync();
        // The intelligence range starts at 24 hours.
        Assert.True(vm.HasServerIntelligence && vm.IsIntelligence24Hours);
        var day = vm.IntelligenceChartPoints;
        // The 0.1-day slack allows for time passing between the API's clock and this check.
        Assert.All(day, p => Assert.True(p.At > DateTimeOffset.UtcNow.AddDays(-1.1)));
        vm.SetIntelligenceRangeCommand.Execute("7d");

        Assert.True(vm.IsIntelligence7Days);
        Assert.False(vm.IsIntelligence24Hours);
        var intelligence = await vm.ApiClient.GetServerIntelligenceAsync("dz-eu-001", TestContext.Current.CancellationToken);
        // The 7-day range shows exactly the API's 7-day points, and there are more of them than in
        // the 24-hour range.
        Assert.Equal(intelligence!.Last7DayPoints.Count, vm.IntelligenceChartPoints.Count);
        Assert.True(vm.IntelligenceChartPoints.Count > day.Count);
    }

    [AvaloniaFact]
    public async Task DeepLinks_AtStartSelectTheListedServer_ThenAnUnlistedOne_AndSayWhenTheIdIsUnknown()
    {
        // Built without initialize: false, so the start-up load and refresh run by themselves.
        using var vm = new ServersViewModel(_settings, null, LauncherAccessPolicy.BrowseOnlyFor("dayz"));
        var synced = false;
        // |= keeps the flag true once any property change sees "synced" in the status.
        vm.PropertyChanged += (_, _) => synced |= vm.Status.Contains("synced");
        await vm.OpenDeepLinkAsync("dayzplatform://server/dz-eu-002");
        await TestEnvironment.Until(() => synced, () => vm.Status); // the start's load and refresh have run

        Assert.Equal("dz-eu-002", vm.SelectedServer?.Id);
        // The deep-linked server is selected as a listed row, not as a detached one.
        Assert.Contains(vm.SelectedServer, vm.Servers);
        await vm.OpenDeepLinkAsync("dayzplatform://server/a3-eu-020"); // behind the DayZ and passworded filters
        // An unlisted server is still selected and put first in the list.
        Assert.Equal(("a3-eu-020", "a3-eu-020"), (vm.SelectedServer?.Id, vm.Servers[0].Id));
        await vm.OpenDeepLinkAsync("dayzplatform://server/dz-unknown");
        // An unknown id changes nothing but the error text.
        Assert.Equal("Server not found for deep link", vm.Error);
    }

    /// <summary>Points the launcher at a closed API port and at the responder as the Steam master server.</summary>
    private static void UseSteamMaster(A2sResponder responder)
    {
        // FreePort supplies a port nothing listens on. Dispose restores both variables afterwards.
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/");
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", $"127.0.0.1:{responder.Port}");
    }

    [AvaloniaFact]
    public async Task Refresh_WhenTheApiIsDown_ListsServersFromTheSteamMaster()
    {
        using var responder = new A2sResponder();
        UseSteamMaster(responder);
        using var vm = New();

        await vm.RefreshCommand.ExecuteAsync(null);

        // The API refresh fails, so the single row comes from the responder acting as master.
        var row = Assert.Single(vm.Servers);
        Assert.Equal($"steam:127.0.0.1:{responder.Port}", row.Id);
        Assert.Equal("Test Hive", row.Name);
    }

    [AvaloniaFact]
    public async Task Sync_ReportsProgressAndSavesTheCache_WhichTheNextStartListsOffline()
    {
        // Scoped so this view model is disposed before the offline start below.
        using (var vm = New())
        {
            var statuses = new List<string>();
            // Every status change is collected, so the in-progress "Syncing catalogue…" text can
            // be checked after the refresh ends.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Status)) statuses.Add(vm.Status); };

            await vm.RefreshCommand.ExecuteAsync(null);

            Assert.Contains(statuses, s => s.StartsWith("Syncing catalogue… ") && s.EndsWith(" servers"));
            Assert.Matches(@"^\d+ servers · catalogue synced · showing \d+$", vm.Status);
        }

        // Saved servers that are not in the cache would be asked of the API, whose failure ends the start.
        await new FavoritesStore().SaveAsync([]);
        await new RecentServersStore().SaveAsync([]);
        // The API now points at a closed port, so the start must fall back to the saved cache.
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/");
        // Built without initialize: false, so the start runs on its own; the wait polls its
        // status.
        using var offline = new ServersViewModel(_settings, null, LauncherAccessPolicy.Full);
        await TestEnvironment.Until(() => offline.Status.Contains("offline"), () => offline.Status);

        Assert.Matches(@"^\d+ servers · offline cache · saved just now · showing \d+$", offline.Status);
        Assert.Contains(offline.Servers, r => r.Id == "dz-eu-001");
    }

    [AvaloniaFact]
    public async Task Refresh_PingsTheListedServers()
    {
        using var vm = New();

        await vm.RefreshCommand.ExecuteAsync(null);

        // Pings arrive after the refresh returns, so the test polls until every row has one; on
        // timeout the message lists the ping labels.
        await TestEnvironment.Until(() => vm.Servers.All(r => r.Ping is not null), () => string.Join(", ", vm.Servers.Select(r => r.PingLabel)));
        Assert.All(vm.Servers, r => Assert.Matches(@"^\d+ ms$", r.PingLabel));
    }

    [AvaloniaFact]
    public async Task RefreshSelected_UpdatesTheRowThroughTheApi_AndASteamRowByQueryingIt()
    {
        using (var vm = await SelectAsync("dz-eu-001"))
        {
            await vm.RefreshSelectedCommand.ExecuteAsync(null);

            Assert.Equal("", vm.Error);
            // A row from the API is refreshed through the API and reports "online" and its four
            // mods.
            Assert.Matches(@"^Updated “Rearmed \| Chernarus EU #1 \| Trader \| Expansion” · online · \d+/60 · 4 mods$", vm.Status);
        }

        using var responder = new A2sResponder();
        UseSteamMaster(responder);
        using var steam = New();
        await steam.RefreshCommand.ExecuteAsync(null);
        steam.SelectedServer = steam.Servers.Single();

        await steam.RefreshSelectedCommand.ExecuteAsync(null);

        // A Steam row is refreshed by querying the responder directly: its status has no "online"
        // part and reports the responder's 12 players and 2 mods.
        Assert.Equal("Updated “Test Hive” · 12/60 · 2 mods", steam.Status);
    }

    [AvaloniaFact]
    public async Task FindServersPage_OutdatedDayZBlocksJoining_OpensSteamDownloads_AndChecksAgain()
    {
        var manifest = Path.Combine(_steam.Root, "steamapps", "appmanifest_221100.acf");
        var current = File.ReadAllText(manifest);
        File.WriteAllText(manifest, current.Replace("\"StateFlags\"\t\t\"4\"", "\"StateFlags\"\t\t\"6\""));
        using var vm = New();
        // The view is shown and bound, and the test makes no RefreshSelectionExperienceAsync
        // calls, so readiness must follow from selection alone.
        var window = new Window { Content = new ServersView { DataContext = vm } };
        window.Show();
        await vm.RefreshCommand.ExecuteAsync(null);
        // Null when no "DayZ version" check is listed.
        PreflightCheckState? Version() => vm.PreflightChecks.SingleOrDefault(c => c.Label == "DayZ version")?.State;

        // The second selection finds the version already checked, so its answer is ready before the readiness is.
        foreach (var (id, mods) in new[] { ("dz-sa-015", 0), ("dz-eu-010", 3) })
        {
            vm.SelectedServer = vm.Servers.Single(r => r.Id == id);
            // Waits for the planned mods to match (0 for vanilla, 3 for modded), for the update
            // check to finish and for the version check to be blocked.
            await TestEnvironment.Until(() => vm.PlannedMods.Count == mods && !vm.IsDayZUpdateChecking && Version() == PreflightCheckState.Blocked,
                () => $"{vm.LaunchButtonLabel}, {Version()}");
            // An outdated game overrides both Join and "Prepare & Join" and disables launching.
            Assert.Equal(("Update DayZ", false), (vm.LaunchButtonLabel, vm.CanPrepareAndLaunch));
        }

        vm.OpenSteamDownloadsCommand.Execute(null);
        // On failure the assertion message shows the view model's error.
        Assert.True(TestEnvironment.Opened("steam://open/downloads"), vm.Error);
        File.WriteAllText(manifest, current);
        await vm.RefreshDayZUpdateCommand.ExecuteAsync(null);
        // dz-eu-010 is still selected, so once the version passes the modded server's "Prepare &
        // Join" returns.
        Assert.Equal(("Prepare & Join", PreflightCheckState.Passed, true), (vm.LaunchButtonLabel, Version(), vm.CanPrepareAndLaunch));
        window.Close();
    }
}
