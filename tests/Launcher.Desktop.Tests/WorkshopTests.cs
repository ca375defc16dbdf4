/*
 * Headless Avalonia tests for the workshop view model. Each test builds a ServersViewModel without
 * initialization, wraps it in a WorkshopViewModel, drives its commands and checks the exposed
 * properties. Tests that touch disk hold a SteamCopy in a using block, so it is disposed when the
 * test ends. Scan runs first wherever server mods or removal are checked, because those read
 * InstalledMods. The download test adds the app id to SteamApps.OwnedApps under a lock and removes
 * it in a finally block.
 */
using Avalonia.Headless.XUnit;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Steamworks;
using Xunit;

namespace Launcher.Desktop.Tests;

/// <summary>The Mods page against a copy of the Steam stand-in: scan, a server's missing mods and their download, the unused rule, removal.</summary>
[Collection("SteamPath")]
public class WorkshopTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so TestEnvironment.Init runs before every test.
    /// </summary>
    public WorkshopTests() => TestEnvironment.Init();

    [AvaloniaFact]
    public async Task ScanListsTheInstalledModsWithSizesAndLastUse()
    {
        using var steam = new SteamCopy();
        var content = steam.Content();
        using var servers = new ServersViewModel(initialize: false);
        using var page = new WorkshopViewModel(servers) { SelectedGame = "DayZ" };
        // Taking the first folder name in string order makes the chosen mod the same on every run.
        var firstId = Path.GetFileName(Directory.GetDirectories(content).Order().First());
        // The use is recorded before the scan, so the scanned row can show it as just now.
        await new WorkshopUsageStore().RecordUseAsync([new ModReference(firstId, "Used mod")], "Test server", TestContext.Current.CancellationToken);

        await page.ScanCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorText);
        Assert.Equal(Directory.GetDirectories(content).Length, page.InstalledModCount);
        // The expected size counts every file in every subfolder, formatted with the same
        // FormatBytes helper the page uses.
        var totalBytes = Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        Assert.Equal(ServersViewModel.FormatBytes(totalBytes), page.InstalledSizeText);
        Assert.Equal("Last used just now by Test server", page.InstalledMods.Single(row => row.WorkshopId == firstId).LastUsedText);
        Assert.True(page.HasCleanupPlan);
    }

    [AvaloniaFact]
    public async Task SelectedServerModsShowTheMissingOnes_AndDownloadMissingFillsTheGapsWithProgress()
    {
        using var steam = new SteamCopy();
        using var session = new DayZSteamworksSession();
        Assert.True(session.TryInitialize(out _));
        using var servers = new ServersViewModel(initialize: false);
        using var page = new WorkshopViewModel(servers) { SelectedGame = "DayZ" };
        // With no server selected, the command reports through ErrorText instead of throwing.
        await page.ShowSelectedServerModsCommand.ExecuteAsync(null);
        Assert.Equal("Select a server on Find servers first.", page.ErrorText);

        // A one-server catalogue with "srv-1" selected gives SelectedServer a value for the later
        // calls.
        servers.SetShowcaseCatalogue(
            [new ServerSummary("srv-1", "dayz", "Test server", "chernarusplus", "EU", 10, 60,
                new ServerEndpoint("127.0.0.1", 2302, 27016), 2, true, false, false, false, true, true, false)],
            "srv-1");
        await page.ScanCommand.ExecuteAsync(null);
        // Each row's index is passed as the third argument. With three installed mods they get 0
        // to 2, and the appended mod gets 3 from mods.Count.
        List<ModReference> mods = [.. page.InstalledMods.Select((row, i) => new ModReference(row.WorkshopId, row.Name, i))];
        mods.Add(new ModReference("2545327648", "Dabs Framework", mods.Count));

        await page.ShowServerModsAsync(servers.SelectedServer!, mods, TestContext.Current.CancellationToken);

        Assert.Equal(mods.Count, page.ServerMods.Count);
        Assert.Equal("Download", page.ServerMods[^1].StatusText);
        Assert.All(page.ServerMods.SkipLast(1), row => Assert.Contains(row.StatusText, new[] { "Installed", "Update" }));
        // MissingModCount counts both "Download" and "Update" rows.
        Assert.Equal(page.ServerMods.Count(row => row.StatusText is "Download" or "Update"), page.MissingModCount);
        Assert.StartsWith("Test server", page.SelectedServerSummary);
        // ActivityProgress values are captured as they change, so the test can check that some
        // progress above zero was reported.
        var progress = new List<double>();
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkshopViewModel.ActivityProgress)) progress.Add(page.ActivityProgress);
        };

        // Test code only: the Steam stand-in answers "not owned" otherwise.
        lock (SteamApps.OwnedApps) SteamApps.OwnedApps.Add(DayZSteamworksSession.AppId);
        try
        {
            await page.DownloadMissingModsCommand.ExecuteAsync(null);
        }
        finally
        {
            // Removing the id in finally restores the shared set even if the download throws.
            lock (SteamApps.OwnedApps) SteamApps.OwnedApps.Remove(DayZSteamworksSession.AppId);
        }

        Assert.Null(page.ErrorText);
        Assert.Equal(0, page.MissingModCount);
        Assert.True(Directory.Exists(steam.Content("2545327648")));
        Assert.Contains(progress, percent => percent > 0);
    }

    [AvaloniaFact]
    public void SelectUnusedTicksModsNoJoinUsedFor30Days()
    {
        using var servers = new ServersViewModel(initialize: false);
        using var page = new WorkshopViewModel(servers);
        var now = DateTimeOffset.UtcNow;
        // A null daysAgo builds a row with no usage entry, meaning the mod was never joined.
        InstalledWorkshopModRowViewModel Row(string id, int? daysAgo) => new(
            new InstalledWorkshopMod(id, "Mod " + id, "/mods/" + id, 1024, null),
            daysAgo is { } days ? new WorkshopUsageEntry(now.AddDays(-days), "Test server") : null,
            now);
        page.InstalledMods.ReplaceAll([Row("1", 40), Row("2", 29), Row("3", null)]);
        // Ticking the 29-day row beforehand shows that SelectUnused also clears ticks on used
        // mods.
        page.InstalledMods[1].IsSelected = true;

        page.SelectUnusedCommand.Execute(null);

        // The 40-day and never-used rows are ticked, and the 29-day row is not.
        Assert.Equal([true, false, true], page.InstalledMods.Select(row => row.IsSelected));
        // Exactly 30 days already counts as unused.
        Assert.True(WorkshopViewModel.IsUnused(now.AddDays(-30), now));
    }

    [AvaloniaFact]
    public async Task ConfirmRemoveDeletesThePreparedModsStillTickedFromTheSteamFolder()
    {
        using var steam = new SteamCopy();
        using var servers = new ServersViewModel(initialize: false);
        using var page = new WorkshopViewModel(servers) { SelectedGame = "DayZ" };
        await page.ScanCommand.ExecuteAsync(null);
        var before = page.InstalledModCount;
        // Hint is checked below as each mod's folder on disk.
        var (removed, kept) = (page.InstalledMods[0], page.InstalledMods[1]);
        removed.IsSelected = kept.IsSelected = true;

        page.PrepareCleanupCommand.Execute(null);
        Assert.True(page.CanConfirmRemove);
        Assert.Contains(removed.Name, page.CleanupSummary);
        // Unticking after the prepare step means confirm deletes only the mods still ticked, so
        // kept's folder remains.
        kept.IsSelected = false;
        await page.ConfirmRemoveCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorText);
        Assert.False(Directory.Exists(removed.Hint));
        Assert.True(Directory.Exists(kept.Hint));
        Assert.Equal(before - 1, page.InstalledModCount);
        Assert.DoesNotContain(page.InstalledMods, row => row.WorkshopId == removed.WorkshopId);
    }
}
