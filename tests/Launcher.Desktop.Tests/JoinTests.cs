/*
 * Drives Join the way ServersViewModel.PlaySelectedCommand runs it. The view model talks to the
 * PlatformApi process from the class fixture, and the games launch from a per-test SteamCopy. The
 * constructor sets shared process state: LAUNCHER_API_URL, saved launcher settings with a player
 * name, a DayZ Steamworks session, and both games' app ids in SteamApps.OwnedApps. Dispose undoes
 * each of these. Because the game process starts after the join returns, its arguments are read by
 * polling its log until the log stops changing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using System.Reflection;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Steamworks;
using Xunit;

namespace Launcher.Desktop.Tests;

/// <summary>
/// Join as the Servers page's Join button runs it (PlaySelectedCommand), against the PlatformApi stand-in and a copy
/// of stubs/steam whose game executables record their arguments. Test code alone marks the games as owned.
/// </summary>
[Collection("SteamPath")]
public sealed class JoinTests : IClassFixture<PlatformApiClientTests.StandIn>, IDisposable
{
    /// <summary>
    /// The previous value is kept so Dispose can restore it. A null restore removes the variable.
    /// </summary>
    private readonly string? _apiUrl = Environment.GetEnvironmentVariable("LAUNCHER_API_URL");
    private readonly SteamCopy _steam = new();
    private readonly DayZSteamworksSession _session = new();
    private readonly LauncherSettingsStore _settings;
    /// <summary>
    /// Snapshot of the settings before the test overwrites them; Dispose writes it back.
    /// </summary>
    private readonly LauncherSettings _savedSettings;

    public JoinTests(PlatformApiClientTests.StandIn api)
    {
        TestEnvironment.Init();
        // This is set before any test builds its view model, so the API client the view model uses
        // reaches the fixture's port.
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", api.BaseUrl);
        _settings = new LauncherSettingsStore();
        _savedSettings = _settings.Current;
        _settings.Save(new LauncherSettings { PlayerName = "Survivor" });
        // Asserted in the constructor, so every test stops here if the Steamworks session cannot
        // start.
        Assert.True(_session.TryInitialize(out _));
        // The lock is on the same set that SteamApps.IsSubscribedToApp locks, so these adds cannot
        // race an ownership check.
        lock (SteamApps.OwnedApps)
        {
            SteamApps.OwnedApps.Add(DayZSteamworksSession.AppId);
            SteamApps.OwnedApps.Add(Arma3SteamworksSession.AppId);
        }
    }

    public void Dispose()
    {
        // Removing the ids restores the default answer of "not owned" for later tests.
        lock (SteamApps.OwnedApps)
        {
            SteamApps.OwnedApps.Remove(DayZSteamworksSession.AppId);
            SteamApps.OwnedApps.Remove(Arma3SteamworksSession.AppId);
        }

        // Ownership is cleared first, then the session, settings and environment variable are
        // restored. The Steam copy is deleted last.
        _session.Dispose();
        _settings.Save(_savedSettings);
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", _apiUrl);
        _steam.Dispose();
    }

    private string Log(string game) => Path.Combine(_steam.Game(game), "launch-args.log");

    /// <summary>A view model fed from the stand-in with every game and passworded servers listed, the row selected.</summary>
    private async Task<ServersViewModel> SelectAsync(string serverId)
    {
        // With initialize: false nothing loads until the refresh below. "All games" and
        // HidePassworded = false keep the passworded Arma 3 row listed. First throws if the id is
        // missing.
        var vm = new ServersViewModel(_settings, null, LauncherAccessPolicy.Full, initialize: false)
        {
            SelectedGame = "All games",
            HidePassworded = false,
        };
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SelectedServer = vm.Servers.First(r => r.Id == serverId);
        return vm;
    }

    /// <summary>The stand-in executable's arguments once its log holds them and has stopped growing (it runs after the join returns).</summary>
    private static async Task<string[]> LaunchArgsAsync(string log)
    {
        // Polls every 100 ms, up to 100 times (about 10 s). It returns only when two reads in a
        // row match and hold at least two lines, so a log still being written is not read
        // half-done.
        string? last = null;
        for (var i = 0; i < 100; i++)
        {
            await Task.Delay(100);
            var now = File.Exists(log) ? File.ReadAllText(log) : null;
            // The first line is dropped, and the tests index the arguments from the second line
            // on.
            if (now == last && now?.Split('\n', StringSplitOptions.RemoveEmptyEntries) is [_, _, ..] lines) return lines[1..];
            last = now;
        }

        throw new TimeoutException("The game was not started: " + log);
    }

    [AvaloniaFact]
    public async Task Join_DownloadsMissingModsStartsDayZAndRecordsRecentVisitAndModUse()
    {
        const string id = "dz-eu-010", name = "Outpost Livonia | Base Building | EU";
        string[] mods = ["1559212036", "1710977250", "1828439124"];
        using var vm = await SelectAsync(id);
        var percents = new List<double>();
        // Every WorkshopPercent change is recorded, so the test can prove that progress passed
        // through an intermediate value.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.WorkshopPercent)) percents.Add(vm.WorkshopPercent); };

        await vm.PlaySelectedCommand.ExecuteAsync(null);

        // An empty Error together with the "Launching" status means every step of the join
        // succeeded.
        Assert.Equal("", vm.Error);
        Assert.Equal("Launching " + name, vm.Status);
        Assert.Contains(percents, p => p is > 0 and < 100);
        Assert.Equal(100, vm.WorkshopPercent);
        // The download log must hold exactly one line with this exact text.
        Assert.Single(vm.WorkshopLog, line => line == "Downloading VPPAdminTools (2/2)…");
        Assert.All(mods, mod => Assert.True(Directory.Exists(_steam.Content(mod))));
        // The first four arguments are the server's address and port, the player name from
        // settings, and the content folder of each mod joined with ';' in the server's order.
        Assert.Equal(["-connect=127.0.0.1", "-port=2392", "-name=Survivor", "-mod=" + string.Join(';', mods.Select(_steam.Content))],
            (await LaunchArgsAsync(Log("DayZ")))[..4]);

        // The join must also record the server as the most recent visit, keep the visit's mod
        // list, and tag each mod's usage with the server name.
        Assert.Equal(id, (await new RecentServersStore().LoadAsync())[0]);
        Assert.Equal(mods, (await new ServerVisitSnapshotStore().GetAsync(id))!.WorkshopModIds);
        var usage = await new WorkshopUsageStore().LoadAsync();
        Assert.All(mods, mod => Assert.Equal(name, usage[mod].ServerName));
        // In the Recent view, a refresh must list the joined server first.
        vm.SelectedView = "Recent";
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(id, vm.Servers[0].Id);
    }

    [AvaloniaFact]
    public async Task Join_WithoutPlayerName_RefusesWithTheSettingsMessage()
    {
        // A name of only spaces counts as missing. The refusal comes before launch, so no argument
        // log is written.
        _settings.Save(_settings.Current with { PlayerName = "  " });
        using var vm = await SelectAsync("dz-eu-010");

        await vm.PlaySelectedCommand.ExecuteAsync(null);

        Assert.Equal("Set your player name in Settings before joining DayZ.", vm.Error);
        Assert.False(File.Exists(Log("DayZ")));
    }

    [AvaloniaFact]
    public async Task Join_PasswordedArma3_AsksPassesThePasswordOnceAndForgetsIt_CancelStops()
    {
        const string id = "a3-eu-020";
        var main = new Window();
        main.Show();
        var previous = Application.Current!.ApplicationLifetime;
        // The password dialog is owned by MainWindow, which is where DialogAsync looks for it.
        SetLifetime(new ClassicDesktopStyleApplicationLifetime { MainWindow = main });
        try
        {
            using var vm = await SelectAsync(id);

            // Not awaited yet, because the command waits on the dialog that the test answers next.
            var join = vm.PlaySelectedCommand.ExecuteAsync(null);
            (await DialogAsync(main)).KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            await join;
            Assert.Equal("Join cancelled", vm.Status);
            Assert.False(File.Exists(Log("Arma 3")));

            join = vm.PlaySelectedCommand.ExecuteAsync(null);
            var dialog = await DialogAsync(main);
            dialog.KeyTextInput("s3cret pass");
            var button = dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Join"));
            // The button's centre is converted to dialog coordinates, because the headless mouse
            // events take points relative to the window.
            var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), dialog)!.Value;
            dialog.MouseDown(centre, MouseButton.Left);
            dialog.MouseUp(centre, MouseButton.Left);
            await join;

            Assert.Equal("", vm.Error);
            var args = await LaunchArgsAsync(Log("Arma 3"));
            // The password must be passed exactly once. After the launch, Arma3LocalLaunchSecrets
            // must no longer hold it.
            Assert.Equal(["-connect=127.0.0.1", "-port=2492", "-password=s3cret pass"], args[..3]);
            Assert.Single(args, arg => arg.StartsWith("-password="));
            Assert.Null(Arma3LocalLaunchSecrets.GetServerPassword(id));
        }
        finally
        {
            // Restores the earlier lifetime and closes the window even when an assertion fails.
            SetLifetime(previous);
            main.Close();
        }
    }

    /// <summary>
    /// Avalonia refuses to change ApplicationLifetime once the (headless) application is set up, and the headless
    /// test application has none, so the test puts a classic desktop lifetime in its backing field.
    /// </summary>
    private static void SetLifetime(IApplicationLifetime? lifetime) =>
        typeof(Application).GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(Application.Current, lifetime);

    /// <summary>The password dialog once the join has opened it over the main window.</summary>
    private static async Task<Window> DialogAsync(Window owner)
    {
        // Waits up to 200 × 50 ms for the dialog. Single then throws if none or more than one
        // window is open.
        for (var i = 0; i < 200 && owner.OwnedWindows.Count == 0; i++) await Task.Delay(50);
        var dialog = owner.OwnedWindows.Single();
        // Runs queued dispatcher work so the dialog is laid out before the test sends it input.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return dialog;
    }
}
