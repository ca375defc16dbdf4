using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Steamworks;
using Xunit;

namespace Launcher.Desktop.Tests;

// Every test copies stubs/steam and points the process-wide LAUNCHER_STEAM_PATH at the copy, so they share one collection.
[Collection("SteamPath")]
public sealed class SteamTests : IDisposable
{
    private const string Cf = "1559212036", Cot = "1564026768", Bbp = "1710977250", Dabs = "2545327648";
    private readonly string _steam;

    public SteamTests()
    {
        TestEnvironment.Init();
        _steam = TestEnvironment.CopySteamStandIn();
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", _steam);
    }

    public void Dispose()
    {
        lock (SteamApps.OwnedApps)
        {
            SteamApps.OwnedApps.Clear();
        }

        SteamClient.Shutdown();
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", null);
        Directory.Delete(_steam, recursive: true);
    }

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private string Game(string path) => Path.Combine(_steam, "steamapps", "common", path);

    private string Content(string id) => Path.Combine(_steam, "steamapps", "workshop", "content", "221100", id);

    [Theory]
    [InlineData("dayz", "DayZ", "DayZ_BE.exe")]
    [InlineData("arma3", "Arma 3", "arma3battleye.exe")]
    public async Task Detector_FindsTheGameOnlyWithItsBattlEyeExecutable(string gameId, string folder, string exe)
    {
        IGameInstallDetector detector = gameId == "dayz" ? new DayZInstallDetector() : new Arma3InstallDetector();

        var found = await detector.DetectAsync(Ct);
        Assert.Equal(new GameInstallation(gameId, Game(folder), Path.Combine(Game(folder), exe)), found);

        File.Delete(Path.Combine(Game(folder), exe));
        Assert.Null(await detector.DetectAsync(Ct));
    }

    [Theory]
    [InlineData(null, DayZUpdateState.UpToDate, null, "DayZ build 100 is current.")]
    [InlineData("\"TargetBuildID\"\t\t\"105\"", DayZUpdateState.UpdateRequired, 105L, "A DayZ update is waiting in Steam. Update DayZ in Steam, then join again.")]
    [InlineData("\"StateFlags\"\t\t\"6\"", DayZUpdateState.UpdateRequired, null, "A DayZ update is waiting in Steam. Update DayZ in Steam, then join again.")]
    [InlineData("", DayZUpdateState.UnableToDetermine, null, "DZC could not read DayZ's Steam version information.")]
    public async Task UpdateChecker_ReadsTheDayZManifest(string? edit, DayZUpdateState state, long? required, string detail)
    {
        var manifest = Path.Combine(_steam, "steamapps", "appmanifest_221100.acf");
        if (edit == "")
        {
            File.Delete(manifest);
        }
        else if (edit is not null)
        {
            var key = edit[..edit.IndexOf('\t')];
            var lines = File.ReadAllLines(manifest).Select(line => line.Trim().StartsWith(key) ? "\t" + edit : line);
            File.WriteAllLines(manifest, lines);
        }

        var status = await new DayZUpdateChecker().CheckAsync(Game("DayZ"), Ct);

        Assert.Equal(state, status.State);
        Assert.Equal(state == DayZUpdateState.UpdateRequired, status.BlocksLaunch);
        Assert.Equal(state == DayZUpdateState.UnableToDetermine ? null : 100L, status.InstalledBuildId);
        Assert.Equal(required, status.RequiredBuildId);
        Assert.Equal(detail, status.Detail);
    }

    [Fact]
    public async Task Plan_SortsModsIntoStatesWithSizesAndDiskSpace()
    {
        using var workshop = new DayZWorkshopContentService(currentOwnerSwitch: null);

        var plan = await workshop.BuildPlanAsync(
        [
            new(Cf, "CF", 1), new(Cot, "COT", 2), new(Bbp, "BBP", 3), new("999999999", "Not in the depot", 4),
            new("12a", "Bad id", 5), new("0", "Zero", 6), new(Dabs, "Elsewhere", 7, Provider: "curseforge"),
        ], Ct);

        Assert.Equal(
            [WorkshopModPlanState.Installed, WorkshopModPlanState.RequiresUpdate, WorkshopModPlanState.RequiresDownload,
             WorkshopModPlanState.RequiresDownload, WorkshopModPlanState.Unsupported, WorkshopModPlanState.Unsupported,
             WorkshopModPlanState.Unsupported],
            plan.Items.Select(item => item.State));
        var (installed, outdated, missing, unknown) = (plan.Items[0], plan.Items[1], plan.Items[2], plan.Items[3]);
        Assert.Equal(Content(Cf), installed.LocalPath);
        Assert.True(installed.LocalSizeBytes > 0);
        Assert.Null(missing.LocalPath);
        Assert.Equal(0, missing.LocalSizeBytes);
        Assert.Null(unknown.RemoteSizeBytes);
        Assert.Equal(1, plan.UnknownDownloadSizeCount);
        Assert.Equal(outdated.RemoteSizeBytes + missing.RemoteSizeBytes, plan.KnownDownloadBytes);
        Assert.True(plan.AvailableDiskBytes > 0);
        Assert.True(plan.HasEnoughKnownDiskSpace);
        Assert.False((plan with { AvailableDiskBytes = plan.KnownDownloadBytes - 1 }).HasEnoughKnownDiskSpace);
    }

    [Fact]
    public async Task Prepare_DownloadsMissingAndOutdatedModsWithProgress()
    {
        using var session = new DayZSteamworksSession();
        Assert.True(session.TryInitialize(out _));
        lock (SteamApps.OwnedApps)
        {
            SteamApps.OwnedApps.Add(DayZSteamworksSession.AppId);
        }

        using var workshop = new DayZWorkshopContentService(currentOwnerSwitch: null);
        var progress = new Recorder();
        ModReference[] mods = [new(Dabs, "Dabs", 4), new(Cf, "CF", 1), new(Bbp, "BBP", 3), new(Cot, "COT", 2)];

        var folders = await workshop.PrepareAsync(mods, progress, Ct);

        Assert.Equal([Content(Cf), Content(Cot), Content(Bbp), Content(Dabs)], folders);
        Assert.True(File.Exists(Path.Combine(Content(Bbp), "addons", "basebuildingplus.pbo")));
        Assert.False(File.Exists(Path.Combine(Content(Bbp), "item.json")));
        Assert.All((await workshop.BuildPlanAsync(mods, Ct)).Items, item => Assert.Equal(WorkshopModPlanState.Installed, item.State));
        Assert.Equal(100, progress.Reports[^1].Percent);
        Assert.Equal(progress.Reports.OrderBy(r => r.Percent).Select(r => r.Percent), progress.Reports.Select(r => r.Percent));
        Assert.Equal(["Downloading COT (1/3)…", "Downloading BBP (2/3)…", "Downloading Dabs (3/3)…"],
            progress.Reports.Select(r => r.Message).Where(message => message != ""));
        var listed = await workshop.ListInstalledAsync(Ct);
        Assert.Contains(listed, mod => mod.WorkshopId == Bbp && mod.Name == "BaseBuildingPlus" && mod.SizeBytes > 0);

        await workshop.RemoveAsync([Bbp], Ct);
        Assert.False(Directory.Exists(Content(Bbp)));
    }

    [Fact]
    public async Task Prepare_RefusesWithoutOwnershipOrTheRealArma3Starter()
    {
        using var session = new DayZSteamworksSession();
        Assert.True(session.TryInitialize(out _));
        using var dayz = new DayZWorkshopContentService(currentOwnerSwitch: null);
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => dayz.PrepareAsync([new(Bbp, "BBP")], null, Ct));
        Assert.Contains("owns DayZ", denied.Message);
        Assert.False(Directory.Exists(Content(Bbp)));

        File.Delete(Path.Combine(Game("Arma 3"), "arma3_x64.exe"));
        using var arma3 = new Arma3WorkshopContentService(currentOwnerSwitch: null, requireRealStarter: true);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => arma3.PrepareAsync([], null, Ct));
        Assert.Contains("arma3_x64.exe", missing.Message);
    }

    [Fact]
    public void Session_InitializesWithTheSteamFolderAndReportsNotOwned()
    {
        using var session = new DayZSteamworksSession();
        Assert.True(session.TryInitialize(out var error), error);
        Assert.True(session.TryCheckDayZOwnership(out var ownsGame, out _));
        Assert.False(ownsGame);

        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", Path.Combine(_steam, "missing"));
        using var noSteam = new Arma3SteamworksSession();
        Assert.False(noSteam.TryInitialize(out error));
        Assert.NotNull(error);
    }

    private sealed class Recorder : IProgress<WorkshopDownloadProgress>
    {
        public List<WorkshopDownloadProgress> Reports { get; } = [];

        public void Report(WorkshopDownloadProgress value) => Reports.Add(value);
    }
}
