/*
 * Checks how the DayZ and Arma 3 launch adapters turn a manifest, an install and mod paths into a
 * command. It also covers which passwords Arma3LocalLaunchSecrets refuses to store. The last test
 * runs GameLaunchOrchestrator end to end with FakeDetector, FakeWorkshop and a shell script as the
 * game. Set up that way, the orchestrator first refuses because mods are missing, then starts the
 * script once preparation is allowed.
 */
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Xunit;

namespace Launcher.Desktop.Tests;

public class LaunchTests
{
    public LaunchTests() => TestEnvironment.Init();

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// These paths are never touched on disk; BuildCommand only uses them as strings.
    /// </summary>
    private static readonly GameInstallation DayZInstall = new("dayz", "/games/DayZ", "/games/DayZ/DayZ_BE.exe");
    private static readonly string[] Mods = ["/w/@CF", "/w/@Expansion"];

    private static LaunchManifest Manifest(string serverId, string gameId) => new(serverId, gameId,
        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5), new("10.0.0.5", 2302, false, []));

    [Fact]
    public void DayZ_CommandCarriesServerNameModsAndEveryOption()
    {
        // " Survivor " must come out trimmed in -name, "/p" becomes -profiles, and the five true
        // flags map to the five trailing switches.
        var adapter = new DayZLaunchAdapter(() => new(" Survivor ", "/p", true, true, true, true, true));

        var command = adapter.BuildCommand(Manifest("s1", "dayz"), DayZInstall, Mods);

        Assert.Equal(DayZInstall.ExecutablePath, command.ExecutablePath);
        Assert.Equal(DayZInstall.InstallPath, command.WorkingDirectory);
        // Order: connection, port, name, profile folder, mods joined with ';', then the option
        // switches.
        Assert.Equal(["-connect=10.0.0.5", "-port=2302", "-name=Survivor", "-profiles=/p", "-mod=/w/@CF;/w/@Expansion",
            "-skipIntro", "-nosplash", "-noPause", "-window", "-doLogs"], command.Arguments);
    }

    [Fact]
    public void Arma3_PassesTheStoredPasswordOnlyWhileItIsHeld()
    {
        var install = new GameInstallation("arma3", "/games/Arma 3", "/games/Arma 3/arma3battleye.exe");
        var options = new Arma3UserLaunchOptions(true, true, true, true);
        var adapter = new Arma3LaunchAdapter(() => options);
        // A Guid makes the server id unique, so passwords that other tests store cannot affect
        // this one.
        var serverId = "arma-" + Guid.NewGuid();
        Arma3LocalLaunchSecrets.SetServerPassword(serverId, "s3cret pass");

        var command = adapter.BuildCommand(Manifest(serverId, "arma3"), install, Mods);

        Assert.Equal("/games/Arma 3", command.WorkingDirectory);
        Assert.Equal(["-connect=10.0.0.5", "-port=2302", "-password=s3cret pass", "-mod=/w/@CF;/w/@Expansion",
            "-skipIntro", "-noSplash", "-noPause", "-window"], command.Arguments);

        // The lambda captures the options variable, so reassigning it changes what the next
        // BuildCommand reads.
        Arma3LocalLaunchSecrets.Clear(serverId);
        options = new(false, false, false, false);
        Assert.Null(Arma3LocalLaunchSecrets.GetServerPassword(serverId));
        // With the password cleared, all options false and no mods, only the connection arguments
        // remain.
        Assert.Equal(["-connect=10.0.0.5", "-port=2302"], adapter.BuildCommand(Manifest(serverId, "arma3"), install, []).Arguments);
    }

    /// <summary>
    /// The second value is a repeat count: "x" × 129 builds a 129-character password. The other
    /// cases are empty, blank, a double quote and a line break.
    /// </summary>
    [Theory]
    [InlineData("", 1)]
    [InlineData("   ", 1)]
    [InlineData("x", 129)]
    [InlineData("has\"quote", 1)]
    [InlineData("line\nbreak", 1)]
    public void Secrets_RejectEmptyOrMalformedPasswords(string part, int times)
    {
        var serverId = "arma-" + Guid.NewGuid();

        Assert.Throws<ArgumentException>(() => Arma3LocalLaunchSecrets.SetServerPassword(serverId, string.Concat(Enumerable.Repeat(part, times))));
        // A refused password leaves nothing stored for the id.
        Assert.Null(Arma3LocalLaunchSecrets.GetServerPassword(serverId));
    }

    [Fact]
    public async Task Orchestrator_RefusesMissingModsThenStartsThePreparedGame()
    {
        var root = Directory.CreateTempSubdirectory("launch-").FullName;
        var recorded = Path.Combine(root, "args.txt");
        var exe = Path.Combine(root, "DayZ_BE.sh");
        // The script writes each argument it receives on its own line into args.txt. On Unix it
        // needs the execute bit set below.
        File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{recorded}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var server = new ServerSummary("steam:127.0.0.1:27016", "dayz", "Test", "chernarusplus", "", 3, 60,
            new ServerEndpoint("127.0.0.1", 2302, 27016), 1, true, false, false, false, true, true, false);
        ModReference[] mods = [new("1559212036", "CF")];
        var preparationRequired = false;
        // Each call builds a new orchestrator. The precondition callback reads preparationRequired
        // when it runs, so flipping the flag changes the second build's behaviour.
        GameLaunchOrchestrator Build() => new(PlatformApiClient.Create("http://127.0.0.1:9/"),
            new LaunchManifestVerifier(), [new DayZLaunchAdapter(() => new("Survivor", null, false, false, false, false, false))],
            new SafeProcessLauncher(new FileDiagnosticLogger(Path.Combine(root, "log.txt"))),
            new FileDiagnosticLogger(Path.Combine(root, "log.txt")), [new FakeWorkshop(root)],
            [new FakeDetector(new GameInstallation("dayz", root, exe))], () => preparationRequired, LauncherAccessPolicy.Full);
        var progress = new Progress<WorkshopDownloadProgress>();

        // With the flag false, FakeWorkshop plans CF as RequiresDownload, and the orchestrator
        // refuses, naming the mod.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Build().LaunchDiscoveredServerAsync(server, mods, true, progress, Ct));
        Assert.Equal("Required mods are missing: CF.", missing.Message);

        // With the flag true, the mods are prepared: FakeWorkshop returns root/@CF, which becomes
        // the -mod argument.
        preparationRequired = true;
        var result = await Build().LaunchDiscoveredServerAsync(server, mods, true, progress, Ct);
        // Waiting for the script to exit makes sure args.txt is fully written.
        await result.Process!.Exited;

        Assert.Equal(["-connect=127.0.0.1", "-port=2302", "-name=Survivor", "-mod=" + Path.Combine(root, "@CF")],
            File.ReadAllLines(recorded));
    }

    private sealed class FakeDetector(GameInstallation install) : IGameInstallDetector
    {
        public string GameId => "dayz";
        public Task<GameInstallation?> DetectAsync(CancellationToken ct) => Task.FromResult<GameInstallation?>(install);
    }

    /// <summary>Plans every mod as a download; preparing "downloads" it to root/@Name.</summary>
    private sealed class FakeWorkshop(string root) : IWorkshopContentService
    {
        public string GameId => "dayz";
        public Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> mods, CancellationToken ct) =>
            Task.FromResult(new WorkshopModPlan([.. mods.Select(m => new WorkshopModPlanItem(m.WorkshopId, m.Name, m.LoadOrder,
                WorkshopModPlanState.RequiresDownload, 0, null, null))], null));
        public Task<IReadOnlyList<string>> PrepareAsync(IReadOnlyList<ModReference> mods, IProgress<WorkshopDownloadProgress>? progress, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<string>>([.. mods.Select(m => Path.Combine(root, "@" + m.Name))]);
        /// <summary>
        /// These two members throw, so the test fails if the launch path calls them.
        /// </summary>
        public Task<IReadOnlyList<InstalledWorkshopMod>> ListInstalledAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task RemoveAsync(IReadOnlyList<string> workshopIds, CancellationToken ct) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
