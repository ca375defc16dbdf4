using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The platform's notices and the launcher update offer, all read once from the platform configuration after
/// start: the announcement bar (dismissal remembered in the settings by its id), the status notice (never
/// dismissible) and the update notice (Download with progress, then Install, or Later for this session).
/// </summary>
public partial class ShellViewModel
{
    private readonly FileDiagnosticLogger _logger = new();
    private string? _announcementId;
    private LauncherUpdateDto? _update;
    private Uri? _updatePackageUrl;
    private string? _downloadedUpdatePath;
    private bool _updatePostponed;

    [ObservableProperty] private bool _isAnnouncementVisible;
    [ObservableProperty] private string _announcementTitle = "";
    [ObservableProperty] private string _announcementMessage = "";
    [ObservableProperty] private string? _announcementUrl;
    [ObservableProperty] private string _announcementActionText = "Open";
    [ObservableProperty] private bool _canDismissAnnouncement;

    [ObservableProperty] private bool _isStatusNoticeVisible;
    [ObservableProperty] private string _statusNoticeTitle = "";
    [ObservableProperty] private string _statusNoticeMessage = "";

    [ObservableProperty] private string? _updateNoticeTitle;
    [ObservableProperty] private string? _updateNoticeMessage;
    [ObservableProperty] private double _updateDownloadProgress;
    [ObservableProperty] private bool _isUpdateInProgress;
    [ObservableProperty] private bool _canDownloadUpdate;
    [ObservableProperty] private bool _isUpdateReadyToInstall;
    [ObservableProperty] private string _updateActionText = "";
    [ObservableProperty] private bool _isUpdateActionVisible;

    /// <summary>True in Microsoft Store builds: the store installs updates, so nothing is downloaded here (tests set it).</summary>
    public bool IsStoreManaged { get; internal set; }

    /// <summary>The header button's command: the update's next step (download, then install).</summary>
    public ICommand UpdateActionCommand => IsUpdateReadyToInstall ? InstallUpdateCommand : DownloadUpdateCommand;

    private async Task LoadPlatformConfigAsync(CancellationToken ct)
    {
        try
        {
            if (await Servers.ApiClient.GetConfigAsync(ct) is { } config)
                ApplyConfig(config);
        }
        catch (Exception ex)
        {
            // Offline or an older platform: the launcher simply shows no notices and offers no update.
            _logger.Warn("Could not read the launcher configuration: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows the announcement (unless its id was dismissed before), the status notice and, when the named version
    /// is newer than <see cref="AppVersion"/>, the update offer.
    /// </summary>
    internal void ApplyConfig(LauncherConfigDto config)
    {
        var announcement = config.Announcement;
        _announcementId = string.IsNullOrWhiteSpace(announcement?.Id) ? null : announcement.Id;
        AnnouncementTitle = announcement?.Title ?? "";
        AnnouncementMessage = announcement?.Message ?? "";
        AnnouncementUrl = string.IsNullOrWhiteSpace(announcement?.Url) ? null : announcement.Url;
        AnnouncementActionText = string.IsNullOrWhiteSpace(announcement?.ActionText) ? "Open" : announcement.ActionText;
        CanDismissAnnouncement = announcement?.Dismissible == true;
        IsAnnouncementVisible = HasText(announcement)
            && (_announcementId is null || _announcementId != _settingsStore.Current.DismissedAnnouncementId);

        var notice = config.StatusNotice;
        StatusNoticeTitle = notice?.Title ?? "";
        StatusNoticeMessage = notice?.Message ?? "";
        IsStatusNoticeVisible = HasText(notice);

        var update = config.LauncherUpdate;
        _update = IsNewerVersion(update?.Version, AppVersion) ? update : null;
        _updatePackageUrl = ResolvePackageUrl(_update?.PackageUrl);
        _downloadedUpdatePath = null;
        RefreshUpdateState();
    }

    /// <summary>
    /// True when <paramref name="candidate"/> parses as a version (an optional leading "v" and any "-suffix" or
    /// "+metadata" ignored) and is newer than <paramref name="current"/>; missing parts count as 0, so "1.2" equals
    /// "1.2.0".
    /// </summary>
    internal static bool IsNewerVersion(string? candidate, string current) =>
        TryParseVersion(candidate, out var offered) && TryParseVersion(current, out var running) && offered > running;

    /// <summary>Hides the announcement and, when it has an id, remembers it in the settings so it stays hidden.</summary>
    [RelayCommand]
    private void DismissAnnouncement()
    {
        IsAnnouncementVisible = false;
        if (_announcementId is null)
            return;
        try
        {
            _settingsStore.Save(_settingsStore.Current with { DismissedAnnouncementId = _announcementId });
        }
        catch (Exception ex)
        {
            StatusText = "The dismissal could not be saved: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenAnnouncement()
    {
        if (AnnouncementUrl is null)
            return;
        try
        {
            LauncherCommunityLinks.OpenUrl(AnnouncementUrl);
        }
        catch (Exception ex)
        {
            StatusText = "The link could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// Downloads the update package into the launcher's update folder with progress; afterwards Install is offered.
    /// A failure is reported in the status line and Download stays available.
    /// </summary>
    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        if (!CanDownloadUpdate || IsUpdateInProgress || _updatePackageUrl is null || _update is null)
            return;

        UpdateDownloadProgress = 0;
        IsUpdateInProgress = true;
        RefreshUpdateState();
        try
        {
            var progress = new Progress<double>(percent => UpdateDownloadProgress = percent);
            _downloadedUpdatePath = await LauncherUpdateDownloader.DownloadAsync(_updatePackageUrl, progress, _shutdown.Token);
            StatusText = $"Update {_update.Version} downloaded.";
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            StatusText = "The update could not be downloaded: " + ex.Message;
        }
        finally
        {
            IsUpdateInProgress = false;
            RefreshUpdateState();
        }
    }

    /// <summary>Starts the downloaded package and closes the launcher so the update can replace it.</summary>
    [RelayCommand]
    private void InstallUpdate()
    {
        if (_downloadedUpdatePath is null || IsUpdateInProgress)
            return;
        try
        {
            LauncherUpdateDownloader.Start(_downloadedUpdatePath);
        }
        catch (Exception ex)
        {
            StatusText = "The update could not be started: " + ex.Message;
            return;
        }

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    /// <summary>Hides the update notice until the next start; the header button still offers the update.</summary>
    [RelayCommand]
    private void PostponeUpdate()
    {
        _updatePostponed = true;
        RefreshUpdateState();
    }

    private void RefreshUpdateState()
    {
        var showNotice = _update is not null && !_updatePostponed;
        IsUpdateReadyToInstall = _update is not null && _downloadedUpdatePath is not null;
        CanDownloadUpdate = _update is not null && !IsStoreManaged && _updatePackageUrl is not null && !IsUpdateReadyToInstall;
        UpdateNoticeTitle = showNotice ? $"Update {_update!.Version} available" : null;
        UpdateNoticeMessage = !showNotice ? null
            : IsStoreManaged ? "The Microsoft Store installs launcher updates for you."
            : IsUpdateReadyToInstall ? "The update is downloaded. Install closes the launcher and starts the update."
            : IsUpdateInProgress ? "Downloading the update…"
            : string.IsNullOrWhiteSpace(_update!.Notes) ? "Download it now; installing closes the launcher." : _update.Notes;
        UpdateActionText = IsUpdateReadyToInstall ? "Install update" : "Download update";
        IsUpdateActionVisible = (CanDownloadUpdate || IsUpdateReadyToInstall) && !IsUpdateInProgress;
        OnPropertyChanged(nameof(UpdateActionCommand));
    }

    // A relative package URL (as the platform may serve it) is taken relative to the platform's API address.
    private static Uri? ResolvePackageUrl(string? packageUrl) =>
        !string.IsNullOrWhiteSpace(packageUrl)
        && Uri.TryCreate(new Uri(LauncherApiDefaults.Resolve()), packageUrl.Trim(), out var url)
            ? url
            : null;

    private static bool HasText(AnnouncementDto? notice) =>
        !string.IsNullOrWhiteSpace(notice?.Title) || !string.IsNullOrWhiteSpace(notice?.Message);

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        var core = text?.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!Version.TryParse(core, out var parsed))
            return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
