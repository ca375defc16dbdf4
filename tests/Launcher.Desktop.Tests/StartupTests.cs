/*
 * Exercises the launcher's startup in two ways. In this process, it runs App with a headless
 * lifetime and clicks through the game picker, the ownership error window and the main window. As
 * a child process under Xvfb, it checks command-line handling, exit codes and the desktop entries
 * written for the link schemes. The in-process tests reset the static game selection by reflection
 * so that each start shows the picker. SteamCopy and LauncherProcess redirect the process-wide
 * Steam path, which is why the class shares the SteamPath collection.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Tests;

/// <summary>
/// The start as App and Program run it: in this process for the picker and the ownership gate (the Steamworks
/// stand-in answers "not owned"), and as a process of its own on an Xvfb display for arguments, exit codes and the
/// deep-link scheme's handler entry.
/// </summary>
[Collection("SteamPath")]
public class StartupTests : IClassFixture<PlatformApiClientTests.StandIn>
{
    private readonly string _apiUrl;

    public StartupTests(PlatformApiClientTests.StandIn api)
    {
        TestEnvironment.Init();
        _apiUrl = api.BaseUrl;
    }

    /// <summary>App's start in the combined build with no game chosen: the game picker is its main window.</summary>
    private static GamePickerWindow StartWithPicker(ClassicDesktopStyleApplicationLifetime desktop)
    {
        // Clears the static selection so App sees no game chosen; without this, a game chosen in
        // an earlier test would skip the picker.
        typeof(LauncherProductProfile).GetField("_selected", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // The window App shows is assigned to desktop.MainWindow, which the tests read to follow
        // each window change.
        new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
        var picker = Assert.IsType<GamePickerWindow>(desktop.MainWindow);
        picker.Show();
        return picker;
    }

    /// <summary>
    /// Raises Click directly on the button, without pointer input, so it works on headless windows.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task CombinedStart_PickerThenSteamSaysNotOwned_BrowseAnywayOpensTheMainWindowBrowseOnly()
    {
        // Points LAUNCHER_STEAM_PATH at a copy of stubs/steam for this test and restores it on
        // dispose.
        using var steam = new SteamCopy();
        var previousApi = Environment.GetEnvironmentVariable("LAUNCHER_API_URL");
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", _apiUrl);
        try
        {
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            var picker = StartWithPicker(desktop);
            // Choosing the game replaces the picker as main window with the ownership error and
            // hides the picker.
            Click(picker.DayZButton);

            var error = Assert.IsType<StartupErrorWindow>(desktop.MainWindow);
            Assert.False(picker.IsVisible);
            Assert.Equal(("DayZ is not owned", true), (error.Title, error.IsVisible));
            Click(error.BrowseButton);

            var main = Assert.IsType<MainWindow>(desktop.MainWindow);
            using var shell = Assert.IsType<ShellViewModel>(main.DataContext);
            Assert.True(main.IsVisible);
            // Waits up to ten seconds for the server list to sync from the fixture's API before a
            // server can be selected.
            await TestEnvironment.Until(() => shell.Servers.Status.Contains("synced"), () => shell.Servers.Status);
            shell.Servers.SelectedServer = shell.Servers.Servers[0];
            // Play is refused in browse-only mode, and the reason starts the server page's error.
            await shell.Servers.PlaySelectedCommand.ExecuteAsync(null);
            Assert.StartsWith("Browsing only: Steam did not confirm that this account owns DayZ.", shell.Servers.Error);
            // Hides the window so it does not stay open for the following headless tests.
            main.Hide();
        }
        finally
        {
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", previousApi);
        }
    }

    [AvaloniaFact]
    public void Picker_OpensTheDiscordInvite_AndShowsWhyTheChosenGameCannotStart()
    {
        var picker = StartWithPicker(new ClassicDesktopStyleApplicationLifetime());
        // The one button besides the two game buttons opens the Discord invite; Single fails
        // unless exactly one such button exists.
        Click(picker.GetLogicalDescendants().OfType<Button>().Single(b => b != picker.DayZButton && b != picker.Arma3Button));
        Assert.True(TestEnvironment.Opened(LauncherCommunityLinks.DiscordInviteUrl));

        // The data folder cannot be made where a file stands.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var file = Path.Combine(TestEnvironment.Root, "not-a-folder");
        File.WriteAllText(file, "");
        // XDG_DATA_HOME now names a file, so creating the data folder fails during this start.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        try
        {
            Click(picker.Arma3Button);
        }
        finally
        {
            // Restored in finally right after the click, so later tests get the real data folder
            // even if the click throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        Assert.True(picker.ErrorText.IsVisible);
        Assert.Contains(file, picker.ErrorText.Text);
        // The picker stays open showing the error, and the DayZ button is enabled again for
        // another try.
        Assert.True(picker.IsVisible && picker.DayZButton.IsEnabled);
        picker.Hide();
    }

    [Fact]
    public void GameArgumentOrALinksScheme_SkipsThePicker_AndAnUnknownGamePrintsTheUsageAndExits2()
    {
        // Both a --game argument and a bare arma3platform link choose the game, so the first
        // window is the ownership error rather than the picker.
        foreach (var (args, game) in new[] { (new[] { "--game", "dayz" }, "DayZ"), (["arma3platform://server/a3-eu-020"], "Arma 3") })
        {
            using var launcher = new LauncherProcess(args);
            launcher.Window(game + " is not owned");
        }

        // An unknown game exits with 2 and prints the usage line to standard error.
        using var unknown = new LauncherProcess("--game", "minecraft");
        Assert.Equal(2, unknown.ExitCode);
        Assert.Equal("Usage: --game dayz|arma3 [deep link]", unknown.StandardError.Trim());
    }

    [Fact]
    public void StartupErrorWindow_EscapeAndExitEndTheProcessWith1_BrowseAnywayOpensTheMainWindow()
    {
        // Escape, and shift+Tab followed by space, are the two key paths tried on the error
        // window; each must end the process with 1.
        foreach (var keys in new[] { new[] { "Escape" }, ["shift+Tab", "space"] })
        {
            using var launcher = new LauncherProcess("--game", "dayz");
            launcher.Keys(launcher.Window("DayZ is not owned"), keys);
            Assert.Equal(1, launcher.ExitCode);
        }

        using var browsing = new LauncherProcess("--game", "dayz");
        // Return takes the default action and browses anyway, which opens the main window titled
        // with the product name.
        browsing.Keys(browsing.Window("DayZ is not owned"), "Return");
        browsing.Window(LauncherProductProfile.Current.ProductName);

        // A start that fails before the gate (no data folder where a file stands) shows why; closing that ends it too.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var file = Path.Combine(TestEnvironment.Root, "not-a-folder");
        File.WriteAllText(file, "");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        // The child copies the environment when the constructor builds its start info, so
        // restoring the variable on the next line still leaves the child with the file path.
        using var failing = new LauncherProcess("--game", "dayz");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        failing.Keys(failing.Window(LauncherProductProfile.Current.ProductName + " could not start"), "Escape");
        Assert.Equal(1, failing.ExitCode);
    }

    [Fact]
    public void Start_RegistersTheSchemeHandler_ThatRunsThisLauncherWithTheLink()
    {
        using var launcher = new LauncherProcess("--game", "dayz");
        // The handler files are checked once the first window shows.
        launcher.Window("DayZ is not owned");

        var applications = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "applications");
        // The handler runs this build through the same dotnet host, with %u passing the link as
        // its argument.
        var exec = $"Exec={Environment.GetEnvironmentVariable("DOTNET_HOST_PATH")} {Path.Combine(AppContext.BaseDirectory, "Launcher.Desktop.dll")} %u";
        // Both schemes are registered, even though this start chose one game.
        foreach (var scheme in new[] { "dayzplatform", "arma3platform" })
        {
            var entry = File.ReadAllLines(Path.Combine(applications, scheme + "-handler.desktop"));
            Assert.Contains($"MimeType=x-scheme-handler/{scheme};", entry);
            Assert.Contains(exec, entry);
            // xdg-mime (Debian's xdg-utils) makes it the scheme's default.
            Assert.Contains($"x-scheme-handler/{scheme}={scheme}-handler.desktop",
                File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "mimeapps.list")));
        }
    }
}
