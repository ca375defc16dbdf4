/*
 * Builds and owns the launcher's server-browser state. The constructor wires the settings store,
 * API client, local stores, logger and a launch orchestrator that receives DayZ and Arma 3
 * adapters, workshop services and install detectors. Unless told otherwise, it then starts
 * InitializeAsync. That method loads favorite and recent IDs, refreshes game options, loads the
 * cached catalogue into _catalogue, restores saved servers, applies the filtered presentation and
 * finally refreshes from the network. The cancellation sources and the settings and Discord event
 * subscriptions live as long as the instance, and Dispose releases them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Null settingsStore or accessPolicy falls back to a new store or LauncherAccessPolicy.Full;
    /// initialize set to false leaves the catalogue empty until a caller loads it, because
    /// InitializeAsync is then never started.
    /// </summary>
    public ServersViewModel(
        LauncherSettingsStore? settingsStore = null,
        DiscordPresenceService? discord = null,
        LauncherAccessPolicy? accessPolicy = null,
        bool initialize = true,
        bool showcaseMode = false)
    {
        SettingsStore = settingsStore ?? new LauncherSettingsStore();
        _discord = discord;
        _accessPolicy = accessPolicy ?? LauncherAccessPolicy.Full;
        _showcaseMode = showcaseMode;
        var baseUrl = LauncherApiDefaults.Resolve();
        _api = PlatformApiClient.Create(baseUrl);
        _cache = new ServerCatalogueCache();
        _favorites = new FavoritesStore();
        _recent = new RecentServersStore();
        _workshopUsage = new WorkshopUsageStore();
        _logger = new FileDiagnosticLogger();
        // This one DayZ workshop instance is exposed as Workshop, also handed to the orchestrator
        // below, and disposed in Dispose, so both paths share its state.
        _workshop = new DayZWorkshopContentService(currentOwnerSwitch: null);
        var verifier = new LaunchManifestVerifier();
        // The adapters and the workshop-preparation check take lambdas that read
        // SettingsStore.Current at call time, so a launch uses the settings in force then rather
        // than those present when the view model was built.
        _orchestrator = new GameLaunchOrchestrator(
            _api,
            verifier,
            [
                new DayZLaunchAdapter(() => SettingsStore.Current.ToDayZLaunchOptions()),
                new Arma3LaunchAdapter(() => SettingsStore.Current.ToArma3LaunchOptions()),
            ],
            new SafeProcessLauncher(_logger),
            _logger,
            [
                _workshop,
                new Arma3WorkshopContentService(currentOwnerSwitch: null),
            ],
            [
                new DayZInstallDetector(),
                new Arma3InstallDetector(),
            ],
            () => SettingsStore.Current.WorkshopPreparationRequired,
            _accessPolicy);
        // These assignments replace the field defaults, so the join button reads "Join" rather
        // than "Join server".
        RealLaunchEnabled = true;
        WorkshopDownloadsEnabled = true;
        LaunchButtonLabel = "Join";
        Status = "Loading servers…";
        // Dispose removes this handler; without that, the settings store would keep raising events
        // into a disposed view model.
        SettingsStore.Changed += OnSettingsChanged;
        if (_discord is not null)
        {
            _discord.JoinRequested += OnDiscordJoinRequested;

            // Start Discord RPC right away for clients that already opted in.
            if (SettingsStore.Current.DiscordPresenceEnabled)
            {
                StartDiscordInitialization();
            }
        }

        if (initialize)
        {
            // InitializeAsync catches every exception and reports it through Error and Status, so
            // failures still reach the UI; OpenDeepLinkAsync awaits the kept task.
            _initialization = InitializeAsync();
        }
    }

    /// <summary>
    /// Each source is cancelled before it is disposed, so work still holding its token sees
    /// cancellation rather than a disposed source.
    /// </summary>
    public void Dispose()
    {
        _discordInitCts?.Cancel();
        _discordInitCts?.Dispose();
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        // Nulled as ResetSelectionExperience does, since a selection posted before Dispose still starts a load.
        _selectionExperienceCts?.Cancel();
        _selectionExperienceCts?.Dispose();
        _selectionExperienceCts = null;
        _serverIntelligenceCts?.Cancel();
        _serverIntelligenceCts?.Dispose();
        _serverIntelligenceCts = null;
        SettingsStore.Changed -= OnSettingsChanged;
        if (_discord is not null)
        {
            _discord.JoinRequested -= OnDiscordJoinRequested;
        }
        _workshop.Dispose();
    }

    private readonly PlatformApiClient _api;
    private readonly ServerCatalogueCache _cache;
    private readonly FavoritesStore _favorites;
    private readonly RecentServersStore _recent;
    private readonly WorkshopUsageStore _workshopUsage;
    private readonly GameLaunchOrchestrator _orchestrator;
    private readonly FileDiagnosticLogger _logger;
    private readonly DayZWorkshopContentService _workshop;
    private readonly DiscordPresenceService? _discord;
    private readonly LauncherAccessPolicy _accessPolicy;
    private readonly Task _initialization = Task.CompletedTask;
    private FeaturedCommunities _featuredCommunities = FeaturedCommunities.Default;
    private string _featuredCommunitiesSignature = string.Empty;
    private readonly bool _showcaseMode;
    private CancellationTokenSource? _discordInitCts;
    private CancellationTokenSource? _pingCts;
    private CancellationTokenSource? _searchCts;
    private int _loadGeneration;
    private int _filterGeneration;
    /// <summary>
    /// Starts as an empty set with ordinal, case-sensitive matching; InitializeAsync replaces the
    /// whole set with whatever FavoritesStore loads.
    /// </summary>
    private HashSet<string> _favoriteIds = new(StringComparer.Ordinal);
    private List<string> _recentIds = [];
    /// <summary>
    /// Empty placeholder until InitializeAsync swaps in the cached snapshot after it has passed
    /// through FilterFakeServers.
    /// </summary>
    private CompactServerCatalogue _catalogue = new(0);
    /// <summary>
    /// Stays null until the cache load copies snapshot.SavedAt.
    /// </summary>
    private DateTimeOffset? _cacheSavedAt;
    private bool _suppressFilterRefresh;
    private int _activeLaunchGeneration;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "Loading…";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private ServerRowViewModel? _selectedServer;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private double _workshopPercent;
    [ObservableProperty] private string _workshopStatus = "";
    [ObservableProperty] private bool _workshopBusy;
    [ObservableProperty] private bool _realLaunchEnabled;
    [ObservableProperty] private bool _workshopDownloadsEnabled;
    [ObservableProperty] private string _launchButtonLabel = "Join server";
    [ObservableProperty] private bool _hasWorkshopLog;
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _favoriteButtonLabel = "Favorite";
    [ObservableProperty] private string _emptyTitle = "No servers yet";
    [ObservableProperty] private string _emptyBody = "Refresh the list once while online to enable offline search.";
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _isRefreshingServer;
    [ObservableProperty] private string _selectedView = "All";
    [ObservableProperty] private string _selectedRegion = "All regions";
    [ObservableProperty] private string _selectedMap = "All maps";
    [ObservableProperty] private string _selectedServerType = "Any";
    [ObservableProperty] private string _selectedListing = "All";
    [ObservableProperty] private string _selectedSort = "Players";
    [ObservableProperty] private bool _hasPlayersOnly;
    [ObservableProperty] private bool _hasAvailableSlotsOnly;
    [ObservableProperty] private bool _verifiedOnly;
    [ObservableProperty] private bool _hidePassworded = true;
    [ObservableProperty] private bool _secureOnly;
    [ObservableProperty] private bool _battlEyeOnly;
    [ObservableProperty] private bool _firstPersonOnly;
    [ObservableProperty] private bool _hasActiveFilters;
    [ObservableProperty] private int _activeFilterCount;
    [ObservableProperty] private bool _isSortEnabled = true;
    private readonly DayZUpdateChecker _dayZUpdateChecker = new();
    /// <summary>
    /// Initial and maximum count of 1 lets only one holder enter at a time.
    /// </summary>
    private readonly SemaphoreSlim _dayZUpdateGate = new(1, 1);
    private DayZUpdateStatus? _cachedDayZUpdateStatus;
    private DateTimeOffset _cachedDayZUpdateAt;
    private string? _cachedDayZInstallPath;

    [ObservableProperty]
    private bool _isDayZUpdateRequired;

    [ObservableProperty]
    private bool _isDayZUpdateChecking;

    [ObservableProperty]
    private string _dayZUpdateBannerText = "";

    [ObservableProperty]
    private string _dayZBuildLabel = "";

    [ObservableProperty]
    private bool _showSteamUpdateAction;
    /// <summary>
    /// An isolated game build offers only its own game, while other builds offer DayZ, Arma 3 and
    /// All games. SelectedGameId maps these exact strings to game ids, so any rename here must also
    /// be made there. ApplyLauncherConfig rewrites this list, and on isolated builds it reduces it to
    /// a single entry.
    /// </summary>
    public ObservableCollection<string> GameOptions { get; } =
        new(ProductProfile.IsIsolatedGameBuild
            ? [ProductProfile.GameDisplayName]
            : ["DayZ", "Arma 3", "All games"]);
    /// <summary>
    /// The default matches the first entry of GameOptions in both build kinds.
    /// </summary>
    [ObservableProperty] private string _selectedGame =
        ProductProfile.IsIsolatedGameBuild ? ProductProfile.GameDisplayName : "DayZ";
    [ObservableProperty] private bool _isArma3Available = true;

    private const string UserVisibleManifestVerificationError =
        "DZC could not verify this server's join data. Update DZC or try again later.";

    private readonly ServerVisitSnapshotStore _visitSnapshots = new();
    private readonly DayZInstallDetector _joinInstallDetector = new();
    private readonly IGameInstallDetector _joinArma3InstallDetector = new Arma3InstallDetector();
    /// <summary>
    /// Unlike the Arma 3 service given to the orchestrator, this instance is built with
    /// requireRealStarter set to true.
    /// </summary>
    private readonly IWorkshopContentService _arma3Workshop =
        new Arma3WorkshopContentService(currentOwnerSwitch: null, requireRealStarter: true);
    private readonly LaunchManifestVerifier _joinManifestVerifier = new();
    private CancellationTokenSource? _selectionExperienceCts;
    private string? _preflightServerId;
    private ServerPreflightResult? _currentPreflight;
    [ObservableProperty] private bool _isPreflightLoading;
    [ObservableProperty] private bool _hasPreflight;
    [ObservableProperty] private bool _canPrepareAndLaunch;
    [ObservableProperty] private string _preflightSummary = "Select a server to check readiness.";
    [ObservableProperty] private bool _hasModPlan;
    [ObservableProperty] private bool _showVanillaNote;
    [ObservableProperty] private string _modPlanSummary = "";
    [ObservableProperty] private string _modDownloadSizeLabel = "";
    [ObservableProperty] private string _modPlanOverflowLabel = "";
    /// <summary>
    /// Cleared at the start of each selection refresh. The version row is located by its label,
    /// removed, and inserted again whenever a version result is applied.
    /// </summary>
    public ObservableCollection<PreflightCheckRowViewModel> PreflightChecks { get; } = [];
    public ObservableCollection<WorkshopPlanRowViewModel> PlannedMods { get; } = [];
    [ObservableProperty] private bool _hasServerHistory;
    [ObservableProperty] private string _serverHistorySummary = "";
    [ObservableProperty] private string _serverHistorySubline = "";
    [ObservableProperty] private string _serverHistorySparkline = "";
    [ObservableProperty] private string _serverHistoryCurrentPlayersLabel = "—";
    [ObservableProperty] private string _serverHistoryAverage24hLabel = "—";
    [ObservableProperty] private string _serverHistoryPeak24hLabel = "—";
    [ObservableProperty] private string _serverHistoryAvailability7dLabel = "—";
    [ObservableProperty] private string _serverHistoryBusiestHourLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphTopLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphMiddleLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphBottomLabel = "0";
    [ObservableProperty] private string _serverHistoryGraphLeftLabel = "Oldest";
    [ObservableProperty] private string _serverHistoryGraphRightLabel = "Now";
    [ObservableProperty] private string _capacityChangeLabel = "";
    [ObservableProperty] private bool _hasVisitBaseline;
    [ObservableProperty] private string _serverChangesSummary = "";
    public ObservableCollection<string> ServerChanges { get; } = [];
    private CancellationTokenSource? _serverIntelligenceCts;
    private ServerIntelligence? _serverIntelligence;
    private string _serverIntelligenceRange = "24h";
    [ObservableProperty] private bool _hasServerIntelligence;
    [ObservableProperty] private string _intelligence24HourSummary = "";
    [ObservableProperty] private string _intelligence7DaySummary = "";
    [ObservableProperty] private string _intelligence30DaySummary = "";
    [ObservableProperty] private string _intelligenceCurrentSummary = "";
    [ObservableProperty] private string _intelligenceTypicalSummary = "";
    [ObservableProperty] private string _intelligenceTrackingSummary = "";
    [ObservableProperty] private IReadOnlyList<ServerHistoryPoint>
        _intelligenceChartPoints = Array.Empty<ServerHistoryPoint>();
    [ObservableProperty] private bool _isIntelligence24Hours = true;
    [ObservableProperty] private bool _isIntelligence7Days;
    [ObservableProperty] private bool _isIntelligence30Days;

    /// <summary>
    /// These strings are compared literally elsewhere, for example by IsAllView, so renaming an
    /// entry here without updating those comparisons breaks the view flags.
    /// </summary>
    public IReadOnlyList<string> ViewOptions { get; } =
    [
        "All",
        "Favorites",
        "Recent"
    ];

    public IReadOnlyList<string> ServerTypeOptions { get; } =
    [
        "Any",
        "Vanilla",
        "Modded"
    ];

    public IReadOnlyList<string> ListingOptions { get; } =
    [
        "All",
        "Official",
        "Community"
    ];

    public IReadOnlyList<string> SortOptions { get; } =
    [
        "Players",
        "Name",
        "Map",
        "Region",
        "Mods"
    ];

    public RangeObservableCollection<ServerRowViewModel> Servers { get; } = [];
    public ObservableCollection<string> RegionOptions { get; } = ["All regions"];
    public ObservableCollection<string> MapOptions { get; } = ["All maps"];
    public ObservableCollection<string> WorkshopLog { get; } = [];
    public LauncherSettingsStore SettingsStore { get; }
    public PlatformApiClient ApiClient => _api;
    public DayZWorkshopContentService Workshop => _workshop;
    /// <summary>
    /// All three flags compare SelectedView with exact strings from ViewOptions; a value outside
    /// that list makes all three false.
    /// </summary>
    public bool IsAllView => SelectedView == "All";
    public bool IsFavoritesView => SelectedView == "Favorites";
    public bool IsRecentView => SelectedView == "Recent";
    /// <summary>
    /// The singular form appears only for exactly one filter: 0 gives "0 active filters" and 3
    /// gives "3 active filters".
    /// </summary>
    public string ActiveFilterLabel =>
        ActiveFilterCount == 1 ? "1 active filter" : $"{ActiveFilterCount} active filters";

    /// <summary>
    /// Keeps the newest line at index 0 and at most 40 lines. A 41st insert pushes the oldest line
    /// off the end, so HasWorkshopLog is always true after a call.
    /// </summary>
    private void PushWorkshopLog(string line)
    {
        WorkshopLog.Insert(0, line);
        while (WorkshopLog.Count > 40)
        {
            WorkshopLog.RemoveAt(WorkshopLog.Count - 1);
        }
        HasWorkshopLog = WorkshopLog.Count > 0;
    }

    /// <summary>
    /// Steps run strictly in order, each awaited before the next. Stores, then game options within
    /// 10 seconds, then the cache, then saved-server restore within 15 seconds, then presentation
    /// and the network refresh. Any exception at any step, including from RefreshAsync, ends
    /// initialization with Error set and Status "Failed to initialize".
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            _favoriteIds = await _favorites.LoadAsync(CancellationToken.None);
            _recentIds = await _recent.LoadAsync(CancellationToken.None);

            // The timeout token is scoped to this call, so a slow config source is cancelled after
            // 10 seconds rather than delaying the catalogue load indefinitely.
            using (var configCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await RefreshGameOptionsSafeAsync(configCts.Token);
            }

            // Captured before the cache load so that ReleaseCatalogueImportBuffers and the
            // diagnostic log measure allocations from loading through presentation.
            var cacheAllocationStart = MemoryDiagnostics.AllocatedBytes;
            var snapshot = await _cache.LoadCompactAsync(CancellationToken.None);
            _catalogue = DayZSteamServerBrowser.FilterFakeServers(snapshot.Catalogue);
            _cacheSavedAt = snapshot.SavedAt;

            using (var restoreCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                // This path passes SavedServerFallbacks.Empty and a 15-second token, so restore
                // gets no fallback entries and cannot stall startup past that limit.
                await RestoreMissingSavedServersAsync(SavedServerFallbacks.Empty, restoreCts.Token);
            }

            BeginFilterWork();
            await ApplyCataloguePresentationAsync(true, CancellationToken.None);
            // Runs only after the presentation has been applied.
            ReleaseCatalogueImportBuffers(cacheAllocationStart);
            MemoryDiagnostics.Log(_logger, "cache-loaded", cacheAllocationStart, _catalogue);
            // An empty catalogue, such as on first run or after every cached entry is filtered
            // out, shows the syncing message; otherwise the visible-count label is shown before
            // the network refresh starts.
            Status = _catalogue.Count == 0
                ? "No cache yet — syncing catalogue…"
                : VisibleStatusLabel("loaded");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Status = "Failed to initialize";
        }
    }

    /// <summary>
    /// Returns without action when no Discord service is present or it is already initialized. It
    /// also returns while an existing token source is still uncancelled, so repeated calls, for
    /// example from settings changes, do not start parallel initializations.
    /// </summary>
    private void StartDiscordInitialization()
    {
        if (_discord is null || _discord.IsInitialized)
        {
            return;
        }

        if (_discordInitCts is not null && !_discordInitCts.IsCancellationRequested)
        {
            return;
        }

        // A cancelled source from an earlier attempt is replaced here with a fresh one, and the
        // new token is what InitializeDiscordAsync receives.
        _discordInitCts = new CancellationTokenSource();
        InitializeDiscordAsync(_discordInitCts.Token);
    }
}
