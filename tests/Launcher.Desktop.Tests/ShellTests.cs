using Avalonia.Headless.XUnit;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Tests;

// Shares the collection of the other tests that write settings.json, so they never run at the same time.
[Collection("ProductProfile")]
public class ShellTests
{
    public ShellTests() => TestEnvironment.Init();

    private static ShellViewModel NewShell() => new(LauncherAccessPolicy.Full);

    private static string NextMajor(string version) => $"{Version.Parse(version).Major + 1}.0.0";

    [AvaloniaFact]
    public void Guide_WalksSixStepsAcrossThePages_AndFinishCloses()
    {
        using var shell = NewShell();
        object[] pages = [shell.Servers, shell.Servers, shell.Servers, shell.Servers, shell.Workshop, shell.Settings];
        shell.ShowSettingsCommand.Execute(null);

        shell.StartTutorialCommand.Execute(null);

        Assert.True(shell.IsTutorialOpen);
        for (var step = 1; step <= 6; step++)
        {
            Assert.Equal(step, shell.TutorialProgress);
            Assert.Equal($"Step {step} of 6", shell.TutorialStepText);
            Assert.Same(pages[step - 1], shell.CurrentPage);
            Assert.Equal(step == 6 ? "Finish" : "Next", shell.TutorialNextButtonText);
            shell.NextTutorialStepCommand.Execute(null);
        }

        Assert.False(shell.IsTutorialOpen);
        Assert.True(shell.IsSettingsActive);
    }

    [AvaloniaFact]
    public void Guide_BackReturnsToThePreviousPage_AndSkipCloses()
    {
        using var shell = NewShell();
        shell.StartTutorialCommand.Execute(null);
        Assert.False(shell.CanGoBackInTutorial);
        shell.PreviousTutorialStepCommand.Execute(null);
        Assert.Equal(1, shell.TutorialProgress);

        for (var i = 0; i < 4; i++)
            shell.NextTutorialStepCommand.Execute(null);
        Assert.True(shell.IsWorkshopActive);
        shell.PreviousTutorialStepCommand.Execute(null);
        Assert.Equal(4, shell.TutorialProgress);
        Assert.True(shell.IsServersActive);

        shell.SkipTutorialCommand.Execute(null);
        Assert.False(shell.IsTutorialOpen);
    }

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
        var newer = NextMajor(shell.AppVersion);

        shell.ApplyConfig(new LauncherConfigDto { LauncherUpdate = new() { Version = newer, PackageUrl = "updates/launcher.bin" } });
        Assert.Equal($"Update {newer} available", shell.UpdateNoticeTitle);
        Assert.True(shell.CanDownloadUpdate);
        Assert.False(shell.IsUpdateReadyToInstall);
        Assert.True(shell.IsUpdateActionVisible);
        Assert.Equal("Download update", shell.UpdateActionText);
        Assert.Same(shell.DownloadUpdateCommand, shell.UpdateActionCommand);

        shell.PostponeUpdateCommand.Execute(null);
        Assert.Null(shell.UpdateNoticeTitle);
        Assert.True(shell.IsUpdateActionVisible);

        shell.ApplyConfig(new LauncherConfigDto { LauncherUpdate = new() { Version = shell.AppVersion, PackageUrl = "updates/launcher.bin" } });
        Assert.Null(shell.UpdateNoticeTitle);
        Assert.False(shell.CanDownloadUpdate);
        Assert.False(shell.IsUpdateActionVisible);
    }

    [AvaloniaFact]
    public void Update_StoreManagedBuild_ShowsNoticeWithoutDownload()
    {
        using var shell = NewShell();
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
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var body = new byte[200_000];
        Random.Shared.NextBytes(body);
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var reports = new List<double>();

        var path = await LauncherUpdateDownloader.DownloadAsync(
            new Uri($"http://127.0.0.1:{port}/files/shell-test-package.bin"),
            new SyncProgress(reports.Add),
            TestContext.Current.CancellationToken);
        await serve;

        Assert.Equal(Path.Combine(LauncherUpdateApplier.UpdateDirectory, "shell-test-package.bin"), path);
        Assert.Equal(body, await File.ReadAllBytesAsync(path, TestContext.Current.CancellationToken));
        Assert.Equal(100, reports[^1]);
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

        Assert.Equal("No server addresses found in empty.html.", shell.StatusText);
    }

    [AvaloniaFact]
    public void Announcement_DismissalIsRemembered()
    {
        var id = Guid.NewGuid().ToString("N");
        var config = new LauncherConfigDto
        {
            Announcement = new() { Id = id, Title = "Maintenance", Message = "Tonight 22:00 UTC", Dismissible = true },
        };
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
        next.ApplyConfig(config);
        Assert.False(next.IsAnnouncementVisible);
        config.Announcement.Id = id + "-new";
        next.ApplyConfig(config);
        Assert.True(next.IsAnnouncementVisible);
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Progress<T> posts to a synchronization context; this one reports inline so the list is complete on return.
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
