/*
 * Tests SettingsViewModel against a real LauncherSettingsStore: saving and reloading, restoring
 * defaults, the profile-folder fallback, the live command-line preview, the external links and the
 * diagnostics zip. Each test builds its own store and view model. Tests in the "ProductProfile"
 * collection never run at the same time, since the export writes into the profile's data
 * directory.
 */
using System.IO.Compression;
using Launcher.Desktop.ViewModels;
using Launcher.Infrastructure;
using Xunit;

namespace Launcher.Desktop.Tests;

/// <summary>The Settings page: saving through the store (the Discord presence toggle too), defaults, the command-line preview, the links, the diagnostics export.</summary>
[Collection("ProductProfile")]
public class SettingsTests
{
    public SettingsTests() => TestEnvironment.Init();

    [Fact]
    public void SaveGoesThroughTheStoreAndSurvivesANewStoreAndReload()
    {
        var store = new LauncherSettingsStore();
        var changed = 0;
        // Counts Changed events to show that one save raises exactly one.
        store.Changed += () => changed++;
        var vm = new SettingsViewModel(store);
        vm.Profile.PlayerName = "Survivor";
        vm.Profile.ProfilePath = Path.Combine(TestEnvironment.Root, "profiles");
        vm.Profile.DoLogs = true;
        vm.EnableDiscordRichPresence = false;

        vm.SaveCommand.Execute(null);

        Assert.Equal("Settings saved.", vm.Status);
        Assert.Equal(1, changed);
        // A fresh store reads what was written, showing the save persisted beyond the first store.
        var saved = new LauncherSettingsStore().Current;
        Assert.Equal(
            ("Survivor", Path.Combine(TestEnvironment.Root, "profiles"), true, false),
            (saved.PlayerName, saved.ProfilesPath, saved.DoLogs, saved.DiscordPresenceEnabled));

        // An unsaved edit is discarded by Reload, which brings back the saved name.
        vm.Profile.PlayerName = "Unsaved";
        vm.ReloadCommand.Execute(null);
        Assert.Equal("Survivor", vm.Profile.PlayerName);
    }

    [Fact]
    public void RestoreRecommendedDefaultsResetsTheOptionsButNotTheName()
    {
        var vm = new SettingsViewModel(new LauncherSettingsStore());
        var profile = vm.Profile;
        profile.PlayerName = "Keeper";
        profile.SkipMissingModChecks = profile.SkipExternalLanguageModChecks = true;
        profile.RequestServerSideAmmoPenetration = profile.DoLogs = true;

        vm.RestoreRecommendedDefaultsCommand.Execute(null);

        // A new LauncherSettings gives the recommended values to compare against; the test set
        // each option to true beforehand so a reset is visible.
        var defaults = new LauncherSettings();
        Assert.Equal(
            (defaults.SkipMissingModChecks, defaults.SkipExternalLanguageModChecks, defaults.RequestServerSideAmmoPenetration, defaults.DoLogs),
            (profile.SkipMissingModChecks, profile.SkipExternalLanguageModChecks, profile.RequestServerSideAmmoPenetration, profile.DoLogs));
        Assert.Equal("Keeper", profile.PlayerName);
    }

    [Fact]
    public void ProfileFolderFallsBackToTheDefaultDayZFolder()
    {
        var vm = new SettingsViewModel(new LauncherSettingsStore());
        vm.Profile.ProfilePath = "/games/dayz-profiles";
        // An explicit path is used as the active path as is.
        Assert.Equal("/games/dayz-profiles", vm.Profile.ActiveProfilePath);

        vm.ClearProfilePathCommand.Execute(null);
        // With the path cleared, the active path falls back to a folder named DayZ.
        Assert.Equal("DayZ", Path.GetFileName(vm.Profile.ActiveProfilePath));
        vm.ResetProfilePathCommand.Execute(null);
        Assert.Null(vm.Profile.ProfilePath);
    }

    [Fact]
    public void PreviewFollowsTheUnsavedOptionsAndShowsTheMissingNameMessage()
    {
        var vm = new SettingsViewModel(new LauncherSettingsStore());
        vm.Profile.PlayerName = "";
        // The preview is rebuilt from unsaved edits. With an empty name it shows a message
        // mentioning the player name instead of a command line.
        Assert.Contains("player name", vm.CommandLinePreview);

        vm.Profile.PlayerName = "Survivor";
        vm.Profile.DoLogs = false;
        // With no server chosen, the preview shows a placeholder address and port 2302.
        Assert.Contains("-connect=<server address> -port=2302 -name=Survivor", vm.CommandLinePreview);
        Assert.DoesNotContain("-doLogs", vm.CommandLinePreview);

        vm.Profile.DoLogs = true;
        Assert.Contains("-doLogs", vm.CommandLinePreview);
    }

    [Fact]
    public void PrivacyHelpAndDiscordLinksOpenInTheBrowser()
    {
        var vm = new SettingsViewModel(new LauncherSettingsStore());

        vm.OpenPrivacyPolicyCommand.Execute(null);
        vm.OpenHelpWebsiteCommand.Execute(null);
        vm.OpenDiscordCommand.Execute(null);

        // Each link must have been recorded as opened; the link itself is the failure message.
        Assert.All([LauncherCommunityLinks.PrivacyPolicyUrl, LauncherCommunityLinks.HelpWebsiteUrl, LauncherCommunityLinks.DiscordInviteUrl],
            link => Assert.True(TestEnvironment.Opened(link), link));
    }

    [Fact]
    public async Task ExportZipsTheLogTheSettingsAndASystemSummary()
    {
        var data = LauncherProductProfile.Current.DataDirectory;
        // Appends a line so the log file exists and has content to include in the export.
        await File.AppendAllTextAsync(Path.Combine(data, "launcher.log"), "test line\n", TestContext.Current.CancellationToken);
        var vm = new SettingsViewModel(new LauncherSettingsStore());

        await vm.ExportDiagnosticsCommand.ExecuteAsync(null);

        Assert.Null(vm.Error);
        // The status reads "Diagnostics saved to " followed by the path, so slicing past that
        // prefix leaves the zip path.
        var zipPath = vm.Status!["Diagnostics saved to ".Length..];
        Assert.Equal(data, Path.GetDirectoryName(zipPath));
        using var zip = ZipFile.OpenRead(zipPath);
        // Entry names are sorted before comparing, so their order inside the zip does not matter.
        Assert.Equal(["launcher.log", "settings.json", "system-summary.txt"], zip.Entries.Select(e => e.FullName).Order());
        using var summary = new StreamReader(zip.GetEntry("system-summary.txt")!.Open());
        Assert.Contains(".NET", summary.ReadToEnd());
    }
}
