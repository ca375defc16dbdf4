/*
 * Checks game detection under a Steam folder, the DayZ update check, the Workshop download plan
 * and the guards that run before mods are prepared, each against a fresh copy of stubs/steam.
 * xUnit creates a class instance per test, so each test gets its own SteamCopy, and Dispose
 * restores LAUNCHER_STEAM_PATH and deletes the copy. Tests edit or delete files inside the copy to
 * reach each branch.
 */
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Xunit;

namespace Launcher.Desktop.Tests;

// Every test copies stubs/steam and points the process-wide LAUNCHER_STEAM_PATH at the copy, so they share one collection.
[Collection("SteamPath")]
public sealed class SteamTests : IDisposable
{
    /// <summary>
    /// Workshop item ids used by the plan and prepare tests; the copy holds a content folder for
    /// Cf, as the plan test expects.
    /// </summary>
    private const string Cf = "1559212036", Cot = "1564026768", Bbp = "1710977250", Dabs = "2545327648";
    private readonly SteamCopy _steam = new();

    public void Dispose() => _steam.Dispose();

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Theory]
    [InlineData("dayz", "DayZ", "DayZ_BE.exe")]
    [InlineData("arma3", "Arma 3", "arma3battleye.exe")]
    public async Task Detector_FindsTheGameOnlyWithItsBattlEyeExecutable(string gameId, string folder, string exe)
    {
        IGameInstallDetector detector = gameId == "dayz" ? new DayZInstallDetector() : new Arma3InstallDetector();

        var found = await detector.DetectAsync(Ct);
        // The record must hold the game id, the game folder and the BattlEye executable inside it.
        Assert.Equal(new GameInstallation(gameId, _steam.Game(folder), Path.Combine(_steam.Game(folder), exe)), found);

        // Removing only the executable makes detection return null, even though the folder
        // remains.
        File.Delete(Path.Combine(_steam.Game(folder), exe));
        Assert.Null(await detector.DetectAsync(Ct));
    }

    [Theory]
    [InlineData(null, DayZUpdateState.UpToDate, null, "DayZ build 100 is current.")]
    [InlineData("\"TargetBuildID\"\t\t\"105\"", DayZUpdateState.UpdateRequired, 105L, "A DayZ update is waiting in Steam. Update DayZ in Steam, then join again.")]
    [InlineData("\"StateFlags\"\t\t\"6\"", DayZUpdateState.UpdateRequired, null, "A DayZ update is waiting in Steam. Update DayZ in Steam, then join again.")]
    [InlineData("", DayZUpdateState.UnableToDetermine, null, "DZC could not read DayZ's Steam version information.")]
    public async Task UpdateChecker_ReadsTheDayZManifest(string? edit, DayZUpdateState state, long? required, string detail)
    {
        var manifest = Path.Combine(_steam.Root, "steamapps", "appmanifest_221100.acf");
        // Edit cases: null keeps the manifest, an empty string deletes it, and any other value
        // replaces the line keyed by its text before the first tab.
        if (edit == "")
        {
            File.Delete(manifest);
        }
        else if (edit is not null)
        {
            // E.g. for the TargetBuildID case the key is "TargetBuildID" with its quotes, and each
            // line whose trimmed text starts with it becomes a tab plus the edit.
            var key = edit[..edit.IndexOf('\t')];
            var lines = File.ReadAllLines(manifest).Select(line => line.Trim().StartsWith(key) ? "\t" + edit : line);
            File.WriteAllLines(manifest, lines);
        }

        var status = await new DayZUpdateChecker().CheckAsync(_steam.Game("DayZ"), Ct);

        Assert.Equal(state, status.State);
        // Launch is blocked only when an update is required; an unreadable manifest does not block
        // it.
        Assert.Equal(state == DayZUpdateState.UpdateRequired, status.BlocksLaunch);
        // The installed build reads 100 from the copy unless the manifest is gone.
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

        // States follow input order: the first three ids resolve against the copy, and the unknown
        // numeric id still needs a download. A non-numeric id, zero and another provider are
        // unsupported.
        Assert.Equal(
            [WorkshopModPlanState.Installed, WorkshopModPlanState.RequiresUpdate, WorkshopModPlanState.RequiresDownload,
             WorkshopModPlanState.RequiresDownload, WorkshopModPlanState.Unsupported, WorkshopModPlanState.Unsupported,
             WorkshopModPlanState.Unsupported],
            plan.Items.Select(item => item.State));
        var (installed, outdated, missing, unknown) = (plan.Items[0], plan.Items[1], plan.Items[2], plan.Items[3]);
        Assert.Equal(_steam.Content(Cf), installed.LocalPath);
        Assert.True(installed.LocalSizeBytes > 0);
        Assert.Null(missing.LocalPath);
        Assert.Equal(0, missing.LocalSizeBytes);
        Assert.Null(unknown.RemoteSizeBytes);
        // The unknown item has no remote size, so it is counted separately and left out of
        // KnownDownloadBytes.
        Assert.Equal(1, plan.UnknownDownloadSizeCount);
        // Only items to update or download add their remote size; the installed one adds none.
        Assert.Equal(outdated.RemoteSizeBytes + missing.RemoteSizeBytes, plan.KnownDownloadBytes);
        Assert.True(plan.AvailableDiskBytes > 0);
        Assert.True(plan.HasEnoughKnownDiskSpace);
        // Being one byte short of the known download fails the check, so the available space must
        // be at least the known bytes.
        Assert.False((plan with { AvailableDiskBytes = plan.KnownDownloadBytes - 1 }).HasEnoughKnownDiskSpace);
    }

    [Fact]
    public async Task Prepare_RefusesWithoutOwnershipOrTheRealArma3Starter()
    {
        using var session = new DayZSteamworksSession();
        // The session initializes against the copy, so the refusal below comes from ownership and
        // not from a failed start.
        Assert.True(session.TryInitialize(out _));
        using var dayz = new DayZWorkshopContentService(currentOwnerSwitch: null);
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => dayz.PrepareAsync([new(Bbp, "BBP")], null, Ct));
        Assert.Contains("owns DayZ", denied.Message);
        // No content folder was created for the refused item.
        Assert.False(Directory.Exists(_steam.Content(Bbp)));

        File.Delete(Path.Combine(_steam.Game("Arma 3"), "arma3_x64.exe"));
        using var arma3 = new Arma3WorkshopContentService(currentOwnerSwitch: null, requireRealStarter: true);
        // With the real starter required, a missing arma3_x64.exe is refused even for an empty mod
        // list.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => arma3.PrepareAsync([], null, Ct));
        Assert.Contains("arma3_x64.exe", missing.Message);
    }
}
