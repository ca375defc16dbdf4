using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The Settings page. It edits a copy of the saved settings in <see cref="Profile"/> and
/// writes them through the shared <see cref="LauncherSettingsStore"/>, so its Changed event
/// reaches the servers page and the launch options read the saved values.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly LauncherSettingsStore _settingsStore;
    private GameInstallation? _install;

    [ObservableProperty] private string? _status;

    [ObservableProperty] private string? _error;

    /// <summary>Discord presence (settings DiscordPresenceEnabled), saved with the rest.</summary>
    [ObservableProperty] private bool _enableDiscordRichPresence;

    /// <summary>
    /// The command line the selected game's launch adapter builds from the unsaved values, for a
    /// sample server; the adapter's message when it refuses (for example, no player name).
    /// </summary>
    [ObservableProperty] private string _commandLinePreview = string.Empty;

    /// <summary>Fills the page from the saved settings and looks for the game in the background.</summary>
    public SettingsViewModel(LauncherSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        Profile.PropertyChanged += (_, _) => UpdateCommandLinePreview();
        Fill();
        _ = DetectInstallAsync();
    }

    public SettingsProfileViewModel Profile { get; } = new();

    /// <summary>Saves the page's values over the stored settings; unshown fields keep their values.</summary>
    [RelayCommand]
    private void Save()
    {
        try
        {
            _settingsStore.Save(BuildSettings());
            Error = null;
            Status = "Settings saved.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Settings could not be saved: " + ex.Message;
        }
    }

    /// <summary>Reads the settings file again and drops unsaved changes.</summary>
    [RelayCommand]
    private void Reload()
    {
        _settingsStore.Reload();
        Fill();
        Error = null;
        Status = "Settings reloaded.";
    }

    /// <summary>"Use default": no profile folder, so DayZ uses its normal one.</summary>
    [RelayCommand]
    private void ResetProfilePath() => Profile.ProfilePath = null;

    [RelayCommand]
    private void ClearProfilePath() => Profile.ProfilePath = string.Empty;

    /// <summary>
    /// Puts the four option check boxes back to the defaults of <see cref="LauncherSettings"/>;
    /// the player name and profile folder stay. Not saved until Save settings.
    /// </summary>
    [RelayCommand]
    private void RestoreRecommendedDefaults()
    {
        var defaults = new LauncherSettings();
        Profile.SkipMissingModChecks = defaults.SkipMissingModChecks;
        Profile.SkipExternalLanguageModChecks = defaults.SkipExternalLanguageModChecks;
        Profile.RequestServerSideAmmoPenetration = defaults.RequestServerSideAmmoPenetration;
        Profile.DoLogs = defaults.DoLogs;
        Status = "Recommended defaults restored. Save settings to keep them.";
    }

    [RelayCommand]
    private void OpenPrivacyPolicy() => OpenLink(LauncherCommunityLinks.PrivacyPolicyUrl, "The privacy policy");

    [RelayCommand]
    private void OpenDiscord() => OpenLink(LauncherCommunityLinks.DiscordInviteUrl, "Discord");

    [RelayCommand]
    private void OpenHelpWebsite() => OpenLink(LauncherCommunityLinks.HelpWebsiteUrl, "The help website");

    /// <summary>
    /// Zips launcher.log (when present), the saved settings as JSON and a short system summary
    /// into DataDirectory/diagnostics-&lt;timestamp&gt;.zip. The files are gathered in a temp folder
    /// named "taldano-diagnostics-&lt;timestamp&gt;", which is deleted afterwards (App removes any left
    /// over). The settings are written whole: they hold no secrets (Arma 3 server passwords are
    /// kept only in memory by Arma3LocalLaunchSecrets), so nothing is dropped.
    /// </summary>
    [RelayCommand]
    private async Task ExportDiagnosticsAsync(CancellationToken ct)
    {
        var profile = LauncherProductProfile.Current;
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        var folder = Path.Combine(Path.GetTempPath(), "taldano-diagnostics-" + timestamp);
        var zipPath = Path.Combine(profile.DataDirectory, $"diagnostics-{timestamp}.zip");
        try
        {
            Directory.CreateDirectory(folder);
            var log = Path.Combine(profile.DataDirectory, "launcher.log");
            if (File.Exists(log))
            {
                File.Copy(log, Path.Combine(folder, "launcher.log"));
            }

            await File.WriteAllTextAsync(
                Path.Combine(folder, "settings.json"),
                JsonSerializer.Serialize(_settingsStore.Current, new JsonSerializerOptions { WriteIndented = true }),
                ct);
            await File.WriteAllTextAsync(Path.Combine(folder, "system-summary.txt"), BuildSystemSummary(profile), ct);
            await Task.Run(() => ZipFile.CreateFromDirectory(folder, zipPath), ct);
            Error = null;
            Status = "Diagnostics saved to " + zipPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Diagnostics could not be exported: " + ex.Message;
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }

    private static string BuildSystemSummary(LauncherProductProfile profile)
    {
        var version = typeof(SettingsViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var steamPath = Environment.GetEnvironmentVariable("LAUNCHER_STEAM_PATH");
        return new StringBuilder()
            .AppendLine($"{profile.ProductName} {version}")
            .AppendLine($"Game: {profile.GameDisplayName}")
            .AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($".NET: {RuntimeInformation.FrameworkDescription}")
            .AppendLine($"LAUNCHER_STEAM_PATH: {(string.IsNullOrEmpty(steamPath) ? "(not set)" : steamPath)}")
            .AppendLine($"Created: {DateTimeOffset.UtcNow:u}")
            .ToString();
    }

    private void OpenLink(string url, string what)
    {
        try
        {
            LauncherCommunityLinks.OpenUrl(url);
            Error = null;
        }
        catch (Exception ex)
        {
            Error = $"{what} could not be opened: {ex.Message}";
        }
    }

    private void Fill()
    {
        var settings = _settingsStore.Current;
        Profile.Load(settings);
        EnableDiscordRichPresence = settings.DiscordPresenceEnabled;
        UpdateCommandLinePreview();
    }

    private LauncherSettings BuildSettings() =>
        Profile.ApplyTo(_settingsStore.Current) with { DiscordPresenceEnabled = EnableDiscordRichPresence };

    /// <summary>
    /// Finds the game's installation for the preview's executable. The constructor discards the
    /// task, so a failed search only leaves the placeholder in the preview.
    /// </summary>
    private async Task DetectInstallAsync()
    {
        IGameInstallDetector detector = LauncherProductProfile.Current.IsArma3 ? new Arma3InstallDetector() : new DayZInstallDetector();
        _install = await detector.DetectAsync(CancellationToken.None);
        if (_install is not null)
        {
            UpdateCommandLinePreview();
        }
    }

    /// <summary>
    /// Builds the command for a sample server ("&lt;server address&gt;", port 2302, no mods) with the
    /// detected installation, or a placeholder folder when the game was not found.
    /// </summary>
    private void UpdateCommandLinePreview()
    {
        var profile = LauncherProductProfile.Current;
        var settings = BuildSettings();
        var now = DateTimeOffset.UtcNow;
        var manifest = new LaunchManifest(
            "preview", profile.GameId, now, now.AddMinutes(5),
            new LaunchManifestFields("<server address>", 2302, false, []));
        IGameLaunchAdapter adapter = profile.IsArma3
            ? new Arma3LaunchAdapter(settings.ToArma3LaunchOptions)
            : new DayZLaunchAdapter(settings.ToDayZLaunchOptions);
        var folder = $"<{profile.GameDisplayName} folder>";
        var install = _install ?? new GameInstallation(
            profile.GameId, folder, Path.Combine(folder, profile.IsArma3 ? "arma3battleye.exe" : "DayZ_BE.exe"));
        try
        {
            var command = adapter.BuildCommand(manifest, install, []);
            CommandLinePreview = string.Join(' ', [command.ExecutablePath, .. command.Arguments]);
        }
        catch (InvalidOperationException ex)
        {
            CommandLinePreview = ex.Message;
        }
    }
}
