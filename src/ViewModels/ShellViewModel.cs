using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The main window's view model: owns the three pages (Find servers, Mods, Settings) and the settings store and
/// Discord presence they share, switches between the pages, and carries the header (title, version, status line),
/// the guide, the platform's notices and the launcher update (the other pieces of this partial class). Created once
/// per main window and disposed on application exit.
/// </summary>
public partial class ShellViewModel : ViewModelBase, IDisposable
{
    private readonly LauncherSettingsStore _settingsStore;
    private readonly DiscordPresenceService _discord;
    private readonly FavoritesStore _favorites = new();
    // Cancelled in Dispose, so the config fetch and an update download stop with the window.
    private readonly CancellationTokenSource _shutdown = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServersActive), nameof(IsWorkshopActive), nameof(IsSettingsActive))]
    private object _currentPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusTextVisible))]
    private string _statusText = "";

    /// <summary>
    /// Builds the pages around one settings store and one Discord presence service (the servers page reports to
    /// it and the settings page switches it), shows the servers page and starts the one-off fetch of the
    /// platform's configuration for the notices and the update offer.
    /// </summary>
    public ShellViewModel(LauncherAccessPolicy accessPolicy)
    {
        _settingsStore = new LauncherSettingsStore();
        _discord = new DiscordPresenceService();
        Servers = new ServersViewModel(_settingsStore, _discord, accessPolicy);
        Workshop = new WorkshopViewModel(Servers);
        Settings = new SettingsViewModel(_settingsStore);
        _currentPage = Servers;

        var profile = LauncherProductProfile.Current;
        Title = profile.ProductName;
        Subtitle = profile.IsIsolatedGameBuild
            ? profile.GameDisplayName + " community servers"
            : "DayZ & Arma 3 community servers";
        AppVersion = ReadAppVersion();
        IsStoreManaged = LauncherDistributionContext.IsMicrosoftStore;
        _ = LoadPlatformConfigAsync(_shutdown.Token);
    }

    public ServersViewModel Servers { get; }
    public WorkshopViewModel Workshop { get; }
    public SettingsViewModel Settings { get; }

    public string Title { get; }
    public string Subtitle { get; }

    /// <summary>The running launcher's version without build metadata, e.g. "1.0.0".</summary>
    public string AppVersion { get; }

    public bool IsServersActive => ReferenceEquals(CurrentPage, Servers);
    public bool IsWorkshopActive => ReferenceEquals(CurrentPage, Workshop);
    public bool IsSettingsActive => ReferenceEquals(CurrentPage, Settings);
    public bool IsStatusTextVisible => !string.IsNullOrWhiteSpace(StatusText);

    [RelayCommand]
    private void ShowServers() => CurrentPage = Servers;

    [RelayCommand]
    private void ShowWorkshop() => CurrentPage = Workshop;

    [RelayCommand]
    private void ShowSettings() => CurrentPage = Settings;

    /// <summary>Opens the launcher's Discord invite in the browser; a failure is reported in the status line.</summary>
    [RelayCommand]
    private void OpenDiscord()
    {
        try
        {
            LauncherCommunityLinks.OpenUrl(LauncherCommunityLinks.DiscordInviteUrl);
        }
        catch (Exception ex)
        {
            StatusText = "Discord could not be opened: " + ex.Message;
        }
    }

    /// <summary>Shows the servers page and lets it open the server that the deep link names.</summary>
    public async Task OpenDeepLinkAsync(string uri)
    {
        CurrentPage = Servers;
        await Servers.OpenDeepLinkAsync(uri);
    }

    /// <summary>
    /// Adds every server address listed in an HTML file (a ReBanTools export: "1.2.3.4:2302" or
    /// "host.example.com:2302", the port taken as the query port) to the favourites as a direct-query id
    /// "steam:&lt;host&gt;:&lt;port&gt;", has the servers page reload its favourites and refresh (listing those it
    /// can match by query endpoint) and reports the count in the status line. Never throws: a file without addresses and any error are reported in the status line too.
    /// </summary>
    public async Task ImportReBanToolsHtmlAsync(string path)
    {
        var fileName = Path.GetFileName(path);
        try
        {
            var html = await File.ReadAllTextAsync(path, _shutdown.Token);
            var ids = ExtractServerIds(html);
            if (ids.Count == 0)
            {
                StatusText = $"No server addresses found in {fileName}.";
                return;
            }

            var favorites = await _favorites.LoadAsync(_shutdown.Token);
            favorites.UnionWith(ids);
            await _favorites.SaveAsync(favorites, _shutdown.Token);
            await Servers.ReloadFavoritesAsync();
            StatusText = $"Imported {ids.Count} {(ids.Count == 1 ? "server" : "servers")} from {fileName} into favorites.";
        }
        catch (Exception ex)
        {
            StatusText = $"Could not import {fileName}: {ex.Message}";
        }
    }

    /// <summary>
    /// The distinct "steam:&lt;host&gt;:&lt;port&gt;" ids of the addresses in the HTML text, in order of first
    /// appearance. Addresses inside links ("https://host:port") and IPv4 addresses with an octet above 255 are skipped.
    /// </summary>
    internal static IReadOnlyList<string> ExtractServerIds(string html)
    {
        var ids = new List<string>();
        foreach (Match match in ServerAddressRegex().Matches(WebUtility.HtmlDecode(html)))
        {
            var host = match.Groups[1].Value.ToLowerInvariant();
            var isIpv4 = host.All(c => char.IsAsciiDigit(c) || c == '.');
            if ((isIpv4 && !IPAddress.TryParse(host, out _))
                || !int.TryParse(match.Groups[2].Value, out var port) || port is < 1 or > 65535)
            {
                continue;
            }

            var id = $"steam:{host}:{port}";
            if (!ids.Contains(id))
                ids.Add(id);
        }

        return ids;
    }

    // An IPv4 address or a host name with a letter-led top-level label, then ":port"; not preceded by a character
    // of a URL or longer name and not followed by more digits or name characters.
    [GeneratedRegex(
        @"(?<![\w./:@-])((?:\d{1,3}\.){3}\d{1,3}|(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{0,61}[a-z0-9]):(\d{1,5})(?![\w:]|\.\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServerAddressRegex();

    /// <summary>
    /// Cancels pending work, then disposes the pages, the servers page before the Discord service it reports to.
    /// </summary>
    public void Dispose()
    {
        _shutdown.Cancel();
        Workshop.Dispose();
        Servers.Dispose();
        _discord.Dispose();
        _shutdown.Dispose();
    }

    private static string ReadAppVersion()
    {
        var assembly = typeof(ShellViewModel).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
