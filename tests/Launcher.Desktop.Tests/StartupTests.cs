using System.Reflection;
using Avalonia.Headless.XUnit;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Tests;

/// <summary>
/// The start as App runs it: a Steam answer of "not owned" ends in browse-only access; the deep-link scheme's handler
/// entry starts this launcher.
/// </summary>
[Collection("SteamPath")]
public class StartupTests
{
    public StartupTests() => TestEnvironment.Init();

    [AvaloniaFact]
    public async Task NotOwnedGameOpensTheLauncherInBrowseOnlyMode()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", Path.Combine(TestEnvironment.RepoRoot, "stubs", "steam"));
        try
        {
            using var steam = new DayZSteamworksSession();
            Assert.True(steam.TryInitialize(out _));
            Assert.True(steam.TryCheckDayZOwnership(out var owns, out _));
            Assert.False(owns);
            var gate = StartupGateResult.GameNotOwned("DayZ");
            Assert.False(gate.OwnershipVerified);
            Assert.Contains("DayZ", gate.DialogMessage);

            var policy = LauncherAccessPolicy.BrowseOnlyFor("dayz");
            Assert.False(policy.CanAccessGame("dayz"));
            using var servers = new ServersViewModel(new LauncherSettingsStore(), null, policy, initialize: false);
            servers.SetShowcaseCatalogue([new ServerSummary("dz-1", "dayz", "Alpha", "chernarusplus", "EU", 3, 60,
                new ServerEndpoint("127.0.0.1", 2302, 27016), 0, false, true, true, false, true, true, false)]);
            await servers.LaunchSelectedCommand.ExecuteAsync(null);

            Assert.Equal("Browsing only", servers.Status);
            Assert.Equal(policy.GetAccessBlockReason("dayz"), servers.Error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", null);
        }
    }

    [Fact]
    public void SchemeHandlerEntry_UnderTheDotnetHost_RunsTheEntryAssemblyWithTheLink()
    {
        var dotnet = Path.Combine(TestEnvironment.Root, "dotnet");
        var data = Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!).FullName;
        ProtocolRegistrar.WriteDesktopEntry("dayzplatform", "URL:DayZ Protocol", dotnet);

        var entry = Path.Combine(data, "applications", "dayzplatform-handler.desktop");
        Assert.Contains($"Exec={dotnet} {Assembly.GetEntryAssembly()!.Location} %u", File.ReadAllLines(entry));
    }
}
