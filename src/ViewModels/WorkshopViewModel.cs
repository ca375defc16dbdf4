using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The Mods page: the Workshop mods installed for the selected game, the mods of the server
/// selected on Find servers, their download, and the cleanup of mods no join uses. DayZ uses the
/// servers page's Workshop service; Arma 3 gets its own, created on first use and disposed here.
/// </summary>
public partial class WorkshopViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Select unused ticks the installed mods that no join has used for 30 days; a mod never used
    /// by a join counts as unused.
    /// </summary>
    internal static readonly TimeSpan UnusedPeriod = TimeSpan.FromDays(30);

    private const string Arma3DisplayName = "Arma 3";
    private const string NotScannedHint = "Press Scan this PC to look for installed mods.";

    private readonly ServersViewModel _servers;
    private readonly WorkshopUsageStore _usage = new();
    private IWorkshopContentService? _arma3Workshop;
    private ServerRowViewModel? _server;
    private IReadOnlyList<ModReference> _serverModList = [];
    private IReadOnlyList<string> _cleanupIds = [];

    [ObservableProperty] private string _statusText = "Press Scan this PC to list the Workshop mods installed here.";

    [ObservableProperty] private string? _errorText;

    [ObservableProperty] private string _selectedGame;

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private int _installedModCount;

    [ObservableProperty] private string _installedSizeText = ServersViewModel.FormatBytes(0);

    [ObservableProperty] private string _installedHint = NotScannedHint;

    /// <summary>True when installed mods are listed, so the cleanup actions are shown.</summary>
    [ObservableProperty] private bool _hasCleanupPlan;

    [ObservableProperty] private string _cleanupSummary = string.Empty;

    /// <summary>True after Prepare cleanup found mods to remove; Confirm remove then deletes those still ticked.</summary>
    [ObservableProperty] private bool _canConfirmRemove;

    /// <summary>The row highlighted in the list. Cleanup acts on the ticked rows (IsSelected), not on this.</summary>
    [ObservableProperty] private InstalledWorkshopModRowViewModel? _selectedInstalledMod;

    [ObservableProperty] private string _selectedServerSummary = "Press Show selected server mods to check the server selected on Find servers.";

    /// <summary>Required mods of the shown server that need a download or an update.</summary>
    [ObservableProperty] private int _missingModCount;

    [ObservableProperty] private string _activityText = string.Empty;

    /// <summary>Download progress, 0 to 100.</summary>
    [ObservableProperty] private double _activityProgress;

    /// <summary>Starts on the game chosen at start-up; a single-game build lists only that game.</summary>
    public WorkshopViewModel(ServersViewModel servers)
    {
        _servers = servers;
        var profile = LauncherProductProfile.Current;
        Games = profile.IsIsolatedGameBuild ? [profile.GameDisplayName] : ["DayZ", Arma3DisplayName];
        _selectedGame = profile.GameDisplayName;
    }

    public IReadOnlyList<string> Games { get; }

    public bool HasMultipleGames => Games.Count > 1;

    public RangeObservableCollection<InstalledWorkshopModRowViewModel> InstalledMods { get; } = [];

    public RangeObservableCollection<WorkshopModRowViewModel> ServerMods { get; } = [];

    public void Dispose() => _arma3Workshop?.Dispose();

    /// <summary>True when a join last used the mod at least <see cref="UnusedPeriod"/> before <paramref name="now"/>, or never.</summary>
    internal static bool IsUnused(DateTimeOffset? lastUsedAt, DateTimeOffset now) =>
        lastUsedAt is not { } used || now - used >= UnusedPeriod;

    /// <summary>Another game's mods are on other folders: the list is cleared until the next scan.</summary>
    partial void OnSelectedGameChanged(string value)
    {
        ShowInstalled([]);
        StatusText = $"Press Scan this PC to list the {value} Workshop mods installed here.";
    }

    /// <summary>Lists the selected game's installed Workshop mods with the last join that used each.</summary>
    [RelayCommand]
    private async Task ScanAsync(CancellationToken ct)
    {
        var game = SelectedGame;
        StatusText = $"Scanning for {game} Workshop mods…";
        await RunBusyAsync(async () =>
        {
            var mods = await WorkshopFor(GameIdOf(game)).ListInstalledAsync(ct);
            var usage = await _usage.LoadAsync(ct);
            var now = DateTimeOffset.UtcNow;
            ShowInstalled(mods.Select(mod => new InstalledWorkshopModRowViewModel(mod, usage.GetValueOrDefault(mod.WorkshopId), now)).ToList());
            StatusText = mods.Count == 0 ? $"No {game} Workshop mods found on this PC." : $"Found {mods.Count} {game} Workshop mods.";
        }, "Installed mods could not be read: ", "Scan failed.");
    }

    /// <summary>
    /// Reads the required mods of the server selected on Find servers (from the server itself for
    /// Steam-listed servers, else from the platform) and shows what this PC needs for them.
    /// </summary>
    [RelayCommand]
    private async Task ShowSelectedServerModsAsync(CancellationToken ct)
    {
        var server = _servers.SelectedServer;
        if (server is null)
        {
            ErrorText = "Select a server on Find servers first.";
            return;
        }

        StatusText = $"Reading the mods of {server.Name}…";
        await RunBusyAsync(async () =>
        {
            var mods = DayZSteamServerBrowser.TryParseSteamId(server.Id, out var address, out var port)
                ? await DayZSteamServerBrowser.ReadModsAsync(address, port, ct)
                : await _servers.ApiClient.GetServerModsAsync(server.Id, ct);
            await ShowServerModsAsync(server, mods, ct);
        }, "The server's mods could not be read: ", "Could not check the server's mods.");
    }

    /// <summary>Plans <paramref name="mods"/> with the Workshop service of the server's game and shows the rows.</summary>
    internal async Task ShowServerModsAsync(ServerRowViewModel server, IReadOnlyList<ModReference> mods, CancellationToken ct)
    {
        var plan = await WorkshopFor(server.GameId).BuildPlanAsync(mods, ct);
        _server = server;
        _serverModList = mods;
        ServerMods.ReplaceAll(plan.Items.Select(item => new WorkshopModRowViewModel(item)));
        MissingModCount = plan.MissingCount + plan.UpdateCount;
        SelectedServerSummary = mods.Count == 0
            ? $"{server.Name} is vanilla: no mods needed."
            : $"{server.Name} · {plan.RequiredCount} required · {plan.InstalledCount} installed";
        StatusText = MissingModCount == 0
            ? "Every required mod is on this PC."
            : $"{MissingModCount} mod(s) to download or update.";
    }

    /// <summary>
    /// Downloads the missing and outdated mods of the shown server (reading the selected server's
    /// mods first when none are shown), then refreshes the rows.
    /// </summary>
    [RelayCommand]
    private async Task DownloadMissingModsAsync(CancellationToken ct)
    {
        if (_server is null)
        {
            await ShowSelectedServerModsAsync(ct);
        }

        if (_server is not { } server)
        {
            return;
        }

        if (MissingModCount == 0)
        {
            StatusText = "Nothing to download: every required mod is on this PC.";
            return;
        }

        ActivityProgress = 0;
        ActivityText = "Preparing downloads…";
        var progress = new Progress<WorkshopDownloadProgress>(update =>
        {
            ActivityText = update.Message is "" ? ActivityText : update.Message;
            ActivityProgress = update.Percent ?? ActivityProgress;
        });
        await RunBusyAsync(async () =>
        {
            await WorkshopFor(server.GameId).PrepareAsync(_serverModList, progress, ct);
            await ShowServerModsAsync(server, _serverModList, ct);
            StatusText = MissingModCount == 0 ? "Missing mods downloaded." : $"{MissingModCount} mod(s) still missing.";
        }, "Mods could not be downloaded: ", "Download failed.");
    }

    /// <summary>Ticks the mods unused for <see cref="UnusedPeriod"/> (see <see cref="IsUnused"/>) and unticks the rest.</summary>
    [RelayCommand]
    private void SelectUnused()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var row in InstalledMods)
        {
            row.IsSelected = IsUnused(row.LastUsedAt, now);
        }

        var count = InstalledMods.Count(row => row.IsSelected);
        _cleanupIds = [];
        CanConfirmRemove = false;
        CleanupSummary = count == 0
            ? "Every installed mod was used by a join in the last 30 days."
            : $"{count} mod(s) not used by a join in the last 30 days are ticked. Press Prepare cleanup to review.";
    }

    /// <summary>Sums up what removing the ticked mods would delete and free; Confirm remove then acts on that list.</summary>
    [RelayCommand]
    private void PrepareCleanup()
    {
        var rows = InstalledMods.Where(row => row.IsSelected).ToList();
        _cleanupIds = rows.Select(row => row.WorkshopId).ToList();
        CanConfirmRemove = rows.Count > 0;
        CleanupSummary = rows.Count == 0
            ? "Tick the mods to remove first, or press Select unused."
            : $"Remove {rows.Count} mod(s) and free {ServersViewModel.FormatBytes(rows.Sum(row => row.SizeBytes))}: " +
              string.Join(", ", rows.Select(row => row.Name)) + ".";
    }

    /// <summary>Deletes the mods listed by Prepare cleanup that are still ticked, through the Workshop service, then scans again.</summary>
    [RelayCommand]
    private async Task ConfirmRemoveAsync(CancellationToken ct)
    {
        var ids = _cleanupIds.Where(id => InstalledMods.Any(row => row.IsSelected && row.WorkshopId == id)).ToList();
        if (ids.Count == 0)
        {
            return;
        }

        if (!await RunBusyAsync(() => WorkshopFor(GameIdOf(SelectedGame)).RemoveAsync(ids, ct), "Mods could not be removed: ", "Removal failed."))
        {
            return;
        }

        await ScanAsync(ct);
        StatusText = $"Removed {ids.Count} mod(s).";
    }

    /// <summary>
    /// Runs <paramref name="work"/> with <see cref="IsBusy"/> set and the error line cleared. A failure other than a
    /// cancellation shows <paramref name="errorPrefix"/> with its message and <paramref name="failedStatus"/>.
    /// Returns false after such a failure.
    /// </summary>
    private async Task<bool> RunBusyAsync(Func<Task> work, string errorPrefix, string failedStatus)
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            await work();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText = errorPrefix + ex.Message;
            StatusText = failedStatus;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowInstalled(IReadOnlyList<InstalledWorkshopModRowViewModel> rows)
    {
        var now = DateTimeOffset.UtcNow;
        InstalledMods.ReplaceAll(rows);
        InstalledModCount = rows.Count;
        InstalledSizeText = ServersViewModel.FormatBytes(rows.Sum(row => row.SizeBytes));
        InstalledHint = rows.Count == 0
            ? NotScannedHint
            : $"{rows.Count(row => IsUnused(row.LastUsedAt, now))} of them not used by a join in the last 30 days.";
        HasCleanupPlan = rows.Count > 0;
        CleanupSummary = "Tick the mods to remove, or press Select unused, then Prepare cleanup.";
        _cleanupIds = [];
        CanConfirmRemove = false;
    }

    private static string GameIdOf(string displayName) => displayName == Arma3DisplayName ? "arma3" : "dayz";

    private IWorkshopContentService WorkshopFor(string gameId) => gameId == "arma3"
        ? _arma3Workshop ??= new Arma3WorkshopContentService(currentOwnerSwitch: null)
        : _servers.Workshop;
}
