/*
 * Drives a ShellViewModel built with full access through the guided tour, launcher update notices
 * and the package download, importing servers from HTML, announcement dismissal, and the Discord
 * button and presence. Each test creates and disposes its own shell. Persisted settings and
 * favorites live in the shared temporary data folder that TestEnvironment prepares, so values
 * written by other tests can still be there. The API fixture's base URL goes into LAUNCHER_API_URL
 * only for the Discord test. A local Unix socket listener records the presence commands the
 * launcher sends.
 */
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Tests;

// Shares the collection of the other tests that write settings.json, so they never run at the same time.
[Collection("ProductProfile")]
public class ShellTests : IClassFixture<PlatformApiClientTests.StandIn>
{
    /// <summary>
    /// Base URL of the class fixture's API server, used only where a test points LAUNCHER_API_URL
    /// at it.
    /// </summary>
    private readonly string _apiUrl;

    public ShellTests(PlatformApiClientTests.StandIn api)
    {
        // Touching TestEnvironment runs its static constructor, which points the data, config and
        // runtime folders at a fresh temp tree before any shell or store reads them.
        TestEnvironment.Init();
        _apiUrl = api.BaseUrl;
    }

    /// <summary>
    /// Every test builds its shell with LauncherAccessPolicy.Full and disposes it with using.
    /// </summary>
    private static ShellViewModel NewShell() => new(LauncherAccessPolicy.Full);

    /// <summary>
    /// Bumps the major part and zeroes the rest, e.g. "1.4.2" gives "2.0.0", so the offer is newer
    /// whatever the minor or patch; Version.Parse throws if AppVersion carries a suffix such as
    /// "-beta".
    /// </summary>
    private static string NextMajor(string version) => $"{Version.Parse(version).Major + 1}.0.0";

    [AvaloniaFact]
    public void Guide_WalksSixStepsAcrossThePages_AndFinishCloses()
    {
        using var shell = NewShell();
        // Expected page per step: steps 1 to 4 stay on Servers, step 5 is Workshop and step 6 is
        // Settings.
        object[] pages = [shell.Servers, shell.Servers, shell.Servers, shell.Servers, shell.Workshop, shell.Settings];
        // Starting from Settings proves that step 1 itself switches to Servers instead of keeping
        // the current page.
        shell.ShowSettingsCommand.Execute(null);

        shell.StartTutorialCommand.Execute(null);

        Assert.True(shell.IsTutorialOpen);
        for (var step = 1; step <= 6; step++)
        {
            Assert.Equal(step, shell.TutorialProgress);
            Assert.Equal($"Step {step} of 6", shell.TutorialStepText);
            Assert.Same(pages[step - 1], shell.CurrentPage);
            // Only the last step labels its button Finish.
            Assert.Equal(step == 6 ? "Finish" : "Next", shell.TutorialNextButtonText);
            // On step 6 this call is the Finish press, which closes the tour.
            shell.NextTutorialStepCommand.Execute(null);
        }

        Assert.False(shell.IsTutorialOpen);
        // Finishing leaves the user on the last step's page.
        Assert.True(shell.IsSettingsActive);
    }

    [AvaloniaFact]
    public void Guide_BackReturnsToThePreviousPage_AndSkipCloses()
    {
        using var shell = NewShell();
        shell.StartTutorialCommand.Execute(null);
        // At step 1 Back is disabled, and executing the command anyway must leave the progress at
        // 1.
        Assert.False(shell.CanGoBackInTutorial);
        shell.PreviousTutorialStepCommand.Execute(null);
        Assert.Equal(1, shell.TutorialProgress);

        // Four presses from step 1 reach step 5, the Workshop page.
        for (var i = 0; i < 4; i++)
            shell.NextTutorialStepCommand.Execute(null);
        Assert.True(shell.IsWorkshopActive);
        // Back from step 5 returns to step 4 and also moves the page back to Servers.
        shell.PreviousTutorialStepCommand.Execute(null);
        Assert.Equal(4, shell.TutorialProgress);
        Assert.True(shell.IsServersActive);

        // Skip closes the tour from the middle without walking the remaining steps.
        shell.SkipTutorialCommand.Execute(null);
        Assert.False(shell.IsTutorialOpen);
    }

    /// <summary>
    /// The offered version comes first. The cases expect a leading "v" and a pre-release tag on the
    /// offer to be tolerated, and "1.0" to equal "1.0.0". Build metadata after "+" on the running
    /// version must not make it older, and a non-version such as "latest" must never count as
    /// newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", "1.0.0", true)]
    [InlineData("2.0", "1.9.9", true)]
    [InlineData("v1.1.0-beta", "1.0.0", true)]
    [InlineData("1.0", "1.0.0", false)]
    [InlineData("1.0.0", "1.0.0+abc", false)]
    [InlineData("latest", "1.0.0", false)]
    public void IsNewerVersion(string offered, string running, bool expected)
    {
        Assert.Equal(expected, ShellViewModel.IsNewerVersion(offered, running));
    }

    [AvaloniaFact]
    public void Update_NewerVersionOffersDownload_SameVersionHides()
    {
        using var shell = NewShell();
        // Derived from the running version so the test holds for any AppVersion.
        var newer = NextMajor(shell.AppVersion);

        shell.ApplyConfig(new LauncherConfigDto { LauncherUpdate = new() { Version = newer, PackageUrl = "updates/launcher.bin" } });
        Assert.Equal($"Update {newer} available", shell.UpdateNoticeTitle);
        Assert.True(shell.CanDownloadUpdate);
        Assert.False(shell.IsUpdateReadyToInstall);
        Assert.True(shell.IsUpdateActionVisible);
        Assert.Equal("Download update", shell.UpdateActionText);
        // The single action button is bound to whichever command fits the state; with a package
        // offered and nothing downloaded yet, that is the download command.
        Assert.Same(shell.DownloadUpdateCommand, shell.UpdateActionCommand);

        // Postponing only hides the notice title; the download action stays reachable.
        shell.PostponeUpdateCommand.Execute(null);
        Assert.Null(shell.UpdateNoticeTitle);
        Assert.True(shell.IsUpdateActionVisible);

        // An offer equal to the running version clears both the notice and the action.
        shell.ApplyConfig(new LauncherConfigDto { LauncherUpdate = new() { Version = shell.AppVersion, PackageUrl = "updates/launcher.bin" } });
        Assert.Null(shell.UpdateNoticeTitle);
        Assert.False(shell.CanDownloadUpdate);
        Assert.False(shell.IsUpdateActionVisible);
    }

    [AvaloniaFact]
    public void Update_StoreManagedBuild_ShowsNoticeWithoutDownload()
    {
        using var shell = NewShell();
        // Set before ApplyConfig, so the offer is handled as a store-managed build: the notice
        // still appears, but no download or action is offered.
        shell.IsStoreManaged = true;

        shell.ApplyConfig(new LauncherConfigDto
        {
            LauncherUpdate = new() { Version = NextMajor(shell.AppVersion), PackageUrl = "updates/launcher.bin" },
        });

        Assert.NotNull(shell.UpdateNoticeTitle);
        Assert.False(shell.CanDownloadUpdate);
        Assert.False(shell.IsUpdateActionVisible);
    }

    [Fact]
    public async Task UpdateDownload_WritesThePackageWithProgress()
    {
        using var listener = new System.Net.HttpListener();
        // FreePort returns a port that was free a moment ago, so the listener binds to it right
        // away.
        var port = TestEnvironment.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Random content lets the byte-for-byte comparison catch truncated or reordered data.
        var body = new byte[200_000];
        Random.Shared.NextBytes(body);
        // Serves a single request and declares the body length before writing it.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // Reports adds each value the moment it is reported, so its last element is the final
        // report once the download returns.
        var reports = new Reports<double>();

        var path = await LauncherUpdateDownloader.DownloadAsync(
            new Uri($"http://127.0.0.1:{port}/files/shell-test-package.bin"),
            reports,
            TestContext.Current.CancellationToken);
        // Awaiting the server task surfaces any error it hit and ensures the response was closed
        // before the file is checked.
        await serve;

        // The file is named after the URL's last path segment and placed in the updater's
        // directory.
        Assert.Equal(Path.Combine(LauncherUpdateApplier.UpdateDirectory, "shell-test-package.bin"), path);
        Assert.Equal(body, await File.ReadAllBytesAsync(path, TestContext.Current.CancellationToken));
        Assert.Equal(100, reports[^1]);
        // Removes the package so it does not stay in the shared folder for later tests.
        File.Delete(path);
    }

    [AvaloniaFact]
    public async Task ImportHtml_AddsEveryListedServerToFavorites()
    {
        using var shell = NewShell();
        var file = Path.Combine(TestEnvironment.Root, "servers.html");
        await File.WriteAllTextAsync(file, """
            <html><body><table>
            <tr><td>Alpha</td><td>10.0.0.1:2303</td></tr>
            <tr><td>Bravo</td><td>dayz.example.org:27016</td></tr>
            <tr><td>Charlie</td><td>192.168.1.20:2402</td><td>10.0.0.1:2303</td></tr>
            </table><a href="https://tools.example.org:8443/help">Help</a> at 10:30, 300.1.1.1:2302</body></html>
            """);

        await shell.ImportReBanToolsHtmlAsync(file);

        Assert.Equal("Imported 3 servers from servers.html into favorites.", shell.StatusText);
        var favorites = await new FavoritesStore().LoadAsync();
        // Superset, because favorites persist in the shared data folder and may already hold ids
        // from other tests; each imported address is stored with a steam: prefix.
        Assert.Superset(new HashSet<string>(["steam:10.0.0.1:2303", "steam:dayz.example.org:27016", "steam:192.168.1.20:2402"]), favorites);
        Assert.DoesNotContain(favorites, id => id.Contains("8443") || id.Contains("300.1.1.1"));
    }

    [AvaloniaFact]
    public async Task ImportHtml_WithoutAddresses_SaysSo()
    {
        using var shell = NewShell();
        var file = Path.Combine(TestEnvironment.Root, "empty.html");
        await File.WriteAllTextAsync(file, "<html><body>No servers here.</body></html>");

        await shell.ImportReBanToolsHtmlAsync(file);

        // The message names the file but not its folder.
        Assert.Equal("No server addresses found in empty.html.", shell.StatusText);
    }

    [AvaloniaFact]
    public void Announcement_DismissalIsRemembered()
    {
        // A fresh id per run keeps dismissals stored by earlier tests in the shared settings from
        // hiding this announcement.
        var id = Guid.NewGuid().ToString("N");
        var config = new LauncherConfigDto
        {
            Announcement = new() { Id = id, Title = "Maintenance", Message = "Tonight 22:00 UTC", Dismissible = true },
        };
        // The first shell is disposed before the settings are read back, so the check below sees
        // what was persisted, not the shell's own state.
        using (var shell = NewShell())
        {
            shell.ApplyConfig(config);
            Assert.True(shell.IsAnnouncementVisible);
            Assert.True(shell.CanDismissAnnouncement);
            Assert.Equal("Open", shell.AnnouncementActionText);

            shell.DismissAnnouncementCommand.Execute(null);

            Assert.False(shell.IsAnnouncementVisible);
        }

        Assert.Equal(id, new LauncherSettingsStore().Current.DismissedAnnouncementId);
        using var next = NewShell();
        // A new shell hides the announcement because its id matches the stored dismissal.
        next.ApplyConfig(config);
        Assert.False(next.IsAnnouncementVisible);
        // Only the id decides: changing it makes the same announcement visible again.
        config.Announcement.Id = id + "-new";
        next.ApplyConfig(config);
        Assert.True(next.IsAnnouncementVisible);
    }

    [AvaloniaFact]
    public async Task DiscordButtonOpensTheInvite_AndThePresenceFollowsTheSettingsToggle()
    {
        using var discord = new DiscordClientStandIn();
        // LAUNCHER_API_URL is process-wide, so the old value is kept and restored in finally.
        var previousApi = Environment.GetEnvironmentVariable("LAUNCHER_API_URL");
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", _apiUrl);
        var store = new LauncherSettingsStore();
        // Presence is enabled in the saved settings before the shell exists, so the shell starts
        // with presence on.
        store.Save(store.Current with { DiscordPresenceEnabled = true });
        try
        {
            using var shell = NewShell();
            shell.OpenDiscordCommand.Execute(null);
            // Links are handed to the xdg-open script that TestEnvironment puts on PATH; Opened
            // polls its record for up to five seconds.
            Assert.True(TestEnvironment.Opened(LauncherCommunityLinks.DiscordInviteUrl));

            // The stand-in's config enables presence; the launcher shows what the user does until the setting is off.
            await discord.Until(activity => activity.Contains("\"details\":\"Browsing servers\""));
            shell.Settings.EnableDiscordRichPresence = false;
            shell.Settings.SaveCommand.Execute(null);
            // Once presence is off, the last SET_ACTIVITY sent carries no activity object.
            await discord.Until(activity => !activity.Contains("\"activity\":{"));
            shell.Settings.EnableDiscordRichPresence = true;
            shell.Settings.SaveCommand.Execute(null);
            await discord.Until(activity => activity.Contains("Browsing servers"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", previousApi);
        }
    }

    /// <summary>
    /// Listens where a Discord client's IPC socket would be ($XDG_RUNTIME_DIR/discord-ipc-0), answers the handshake
    /// with READY and keeps the last SET_ACTIVITY command the launcher sends.
    /// </summary>
    private sealed class DiscordClientStandIn : IDisposable
    {
        /// <summary>
        /// Unix stream socket that the launcher connects to as it would to a local Discord client.
        /// </summary>
        private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        /// <summary>
        /// Every SET_ACTIVITY payload in arrival order. Both the receive task and Until use it, so
        /// every access takes the lock.
        /// </summary>
        private readonly List<string> _activities = [];

        public DiscordClientStandIn()
        {
            // TestEnvironment sets XDG_RUNTIME_DIR to the test root.
            var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!, "discord-ipc-0");
            // Binding a Unix socket fails if its path already exists, so a socket file left by an
            // earlier instance is removed first.
            File.Delete(path);
            _listener.Bind(new UnixDomainSocketEndPoint(path));
            _listener.Listen();
            // Serves a single accepted connection; the loop ends only when a read throws, for
            // example when the peer closes the stream.
            _ = Task.Run(async () =>
            {
                using var stream = new NetworkStream(await _listener.AcceptAsync(), ownsSocket: true);
                // Each frame starts with 8 bytes: an int opcode and an int body length, both in
                // the host byte order that BitConverter uses.
                var header = new byte[8];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BitConverter.ToInt32(header, 4)];
                    await stream.ReadExactlyAsync(body);
                    var text = Encoding.UTF8.GetString(body);
                    // Opcode 0 is the handshake and gets the READY reply; any other frame is
                    // checked for a SET_ACTIVITY command.
                    if (BitConverter.ToInt32(header, 0) == 0)
                    {
                        var ready = Encoding.UTF8.GetBytes("""{"cmd":"DISPATCH","evt":"READY","data":{"v":1,"user":{"id":"1","username":"tester"}}}""");
                        // Reply frame in the same layout: opcode 1, the body length, then the
                        // READY body.
                        await stream.WriteAsync((byte[])[.. BitConverter.GetBytes(1), .. BitConverter.GetBytes(ready.Length), .. ready]);
                    }
                    else if (text.Contains("\"SET_ACTIVITY\""))
                    {
                        lock (_activities) _activities.Add(text);
                    }
                }
            });
        }

        /// <summary>Waits until the last activity command sent matches.</summary>
        public Task Until(Func<string, bool> matches) => TestEnvironment.Until(() =>
        {
            // Only the most recent command is tested, so an earlier match does not satisfy a later
            // wait.
            lock (_activities) return _activities.Count > 0 && matches(_activities[^1]);
        }, () => { lock (_activities) return string.Join("\n", _activities); });

        /// <summary>
        /// Closing the listener stops further connections; the accepted stream belongs to the
        /// receive task.
        /// </summary>
        public void Dispose() => _listener.Dispose();
    }
}
