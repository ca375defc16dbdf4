/*
 * Exercises the Steam fallback in DayZSteamServerBrowser: parsing "steam:host:port" ids, listing
 * servers from a master server, reading a server's mods and refreshing one server, timing out on
 * silence, and dropping fake listings. The network tests use an A2sResponder on loopback, whose
 * port is also the query port in the expected ids.
 */
using System.Net;
using System.Net.Sockets;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;
using Xunit;

namespace Launcher.Desktop.Tests;

public class QueryTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public QueryTests() => TestEnvironment.Init();

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Only ids of the form "steam:host:port" with a non-empty host and a numeric port from 1 to
    /// 65535 parse; 0, 70000 and "x" fail. Every failure must leave the outputs at "" and 0.
    /// </summary>
    [Theory]
    [InlineData("steam:127.0.0.1:27016", true, "127.0.0.1", 27016)]
    [InlineData("steam:dayz.example.org:2303", true, "dayz.example.org", 2303)]
    [InlineData("server-42", false, "", 0)]
    [InlineData("steam:127.0.0.1", false, "", 0)]
    [InlineData("steam::27016", false, "", 0)]
    [InlineData("steam:127.0.0.1:0", false, "", 0)]
    [InlineData("steam:127.0.0.1:70000", false, "", 0)]
    [InlineData("steam:127.0.0.1:x", false, "", 0)]
    public void SteamIds_CarryHostAndQueryPort(string id, bool ok, string host, int port)
    {
        Assert.Equal(ok, DayZSteamServerBrowser.TryParseSteamId(id, out var parsedHost, out var parsedPort));
        Assert.Equal((host, port), (parsedHost, parsedPort));
    }

    [Fact]
    public async Task Query_ListsMasterServersWithTheirInfoAfterAChallenge()
    {
        using var responder = new A2sResponder();
        // The master address is read from this variable, so the old value is kept here and
        // restored in the finally block even when the query throws.
        var previous = Environment.GetEnvironmentVariable("LAUNCHER_STEAM_MASTER");
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", $"127.0.0.1:{responder.Port}");
        var reports = new Reports<(int Loaded, int? Total)>();
        CompactServerCatalogue catalogue;
        try { catalogue = await DayZSteamServerBrowser.QueryAsync(reports, Ct); }
        finally { Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", previous); }

        var server = Assert.Single(catalogue.Summaries);
        // The responder acts as both the master list and the listed server, so the id carries the
        // responder's port as the query port.
        Assert.Equal($"steam:127.0.0.1:{responder.Port}", server.Id);
        Assert.Equal(("dayz", "Test Hive", "chernarusplus", 12, 60), (server.GameId, server.Name, server.Map, server.Players, server.MaxPlayers));
        // The game port 2302 comes from the info reply, while the query port is the one that
        // answered.
        Assert.Equal(new ServerEndpoint("127.0.0.1", 2302, responder.Port), server.Endpoint);
        Assert.True(server is { BattlEye: true, FirstPerson: true, Modded: true, Official: false, Secure: true, Passworded: false });
        // The last progress report is one server loaded out of one known.
        Assert.Equal((1, 1), reports[^1]);
        // At least one challenge round trip had to happen before the info reply.
        Assert.True(responder.ChallengesSent >= 1);
    }

    [Fact]
    public async Task Rules_GiveTheModListInLoadOrderAndRefreshCountsIt()
    {
        using var responder = new A2sResponder();

        var mods = await DayZSteamServerBrowser.ReadModsAsync("127.0.0.1", responder.Port, Ct);
        var refreshed = await DayZSteamServerBrowser.RefreshAsync(Server($"steam:127.0.0.1:{responder.Port}", 0, 60), Ct);

        Assert.Equal([new ModReference("1559212036", "CF", 0), new ModReference("2116151222", "DayZ-Expansion: Core", 1)], mods);
        Assert.Equal((12, 2, true), (refreshed.Players, refreshed.ModCount, refreshed.Modded));
        // Both the mod read and the refresh go through a challenge, so at least two are counted.
        Assert.True(responder.ChallengesSent >= 2);
    }

    [Fact]
    public async Task Rules_ThrowWhenTheServerDoesNotAnswer()
    {
        // A bound socket that never answers, so the rules query can only end by timing out.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        await Assert.ThrowsAsync<TimeoutException>(() =>
            DayZSteamServerBrowser.ReadModsAsync("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port, Ct));
    }

    [Fact]
    public void FakeServers_AreDropped()
    {
        var catalogue = new CompactServerCatalogue(4);
        catalogue.AddOrUpdate(Server("real", 60, 60));
        catalogue.AddOrUpdate(Server("inflated", 250, 60));
        catalogue.AddOrUpdate(Server("negative", -1, 60));
        catalogue.AddOrUpdate(Server("nameless", 1, 60) with { Name = " " });

        // Only "real" survives: a full 60/60 server is kept, but 250 of 60 players, a negative
        // count and a whitespace name are each dropped.
        Assert.Equal("real", Assert.Single(DayZSteamServerBrowser.FilterFakeServers(catalogue).Summaries).Id);
    }

    private static ServerSummary Server(string id, int players, int maxPlayers) =>
        new(id, "dayz", "Server " + id, "chernarusplus", "", players, maxPlayers, null, 0, false, false, false, false, true, true, false);
}
