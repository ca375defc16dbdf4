using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;
using Xunit;

namespace Launcher.Desktop.Tests;

public class QueryTests
{
    public QueryTests() => TestEnvironment.Init();

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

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
    public void OnlySteamIdsAreQueriedDirectly()
    {
        var endpoint = new ServerEndpoint("10.0.0.1", 2302, 27016);

        Assert.True(DayZSteamServerBrowser.TryResolveQueryTarget(Server("steam:10.0.0.1:27016", 1, 60) with { Endpoint = endpoint }, out var host, out var port));
        Assert.Equal(("10.0.0.1", 27016), (host, port));
        Assert.False(DayZSteamServerBrowser.TryResolveQueryTarget(Server("api-1", 1, 60) with { Endpoint = endpoint }, out _, out _));
    }

    [Fact]
    public async Task Query_ListsMasterServersWithTheirInfoAfterAChallenge()
    {
        using var responder = new Responder();
        var previous = Environment.GetEnvironmentVariable("LAUNCHER_STEAM_MASTER");
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", $"127.0.0.1:{responder.Port}");
        var reports = new List<(int, int?)>();
        CompactServerCatalogue catalogue;
        try { catalogue = await DayZSteamServerBrowser.QueryAsync(new SyncProgress(reports.Add), Ct); }
        finally { Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", previous); }

        var server = Assert.Single(catalogue.Summaries);
        Assert.Equal($"steam:127.0.0.1:{responder.Port}", server.Id);
        Assert.Equal(("dayz", "Test Hive", "chernarusplus", 12, 60), (server.GameId, server.Name, server.Map, server.Players, server.MaxPlayers));
        Assert.Equal(new ServerEndpoint("127.0.0.1", 2302, responder.Port), server.Endpoint);
        Assert.True(server is { BattlEye: true, FirstPerson: true, Modded: true, Official: false, Secure: true, Passworded: false });
        Assert.Equal((1, 1), reports[^1]);
        Assert.True(responder.ChallengesSent >= 1);
    }

    [Fact]
    public async Task Rules_GiveTheModListInLoadOrderAndRefreshCountsIt()
    {
        using var responder = new Responder();

        var mods = await DayZSteamServerBrowser.ReadModsAsync("127.0.0.1", responder.Port, Ct);
        var refreshed = await DayZSteamServerBrowser.RefreshAsync(Server($"steam:127.0.0.1:{responder.Port}", 0, 60), Ct);

        Assert.Equal([new ModReference("1559212036", "CF", 0), new ModReference("2116151222", "DayZ-Expansion: Core", 1)], mods);
        Assert.Equal((12, 2, true), (refreshed.Players, refreshed.ModCount, refreshed.Modded));
        Assert.True(responder.ChallengesSent >= 2);
    }

    [Fact]
    public async Task Rules_ThrowWhenTheServerDoesNotAnswer()
    {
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

        Assert.Equal("real", Assert.Single(DayZSteamServerBrowser.FilterFakeServers(catalogue).Summaries).Id);
    }

    private static ServerSummary Server(string id, int players, int maxPlayers) =>
        new(id, "dayz", "Server " + id, "chernarusplus", "", players, maxPlayers, null, 0, false, false, false, false, true, true, false);

    private sealed class SyncProgress(Action<(int, int?)> report) : IProgress<(int Loaded, int? Total)>
    {
        public void Report((int Loaded, int? Total) value) => report(value);
    }

    /// <summary>
    /// One UDP port that answers the master query with itself, and A2S_INFO / A2S_RULES once the
    /// caller repeats the challenge it was sent.
    /// </summary>
    private sealed class Responder : IDisposable
    {
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CancellationTokenSource _stop = new();
        private const int Challenge = 0x1234ABCD;

        public Responder() => _ = ServeAsync();

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        public int ChallengesSent;

        private async Task ServeAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                var request = await _udp.ReceiveAsync(_stop.Token);
                if (Answer(request.Buffer) is { } reply)
                    await _udp.SendAsync(reply, request.RemoteEndPoint, _stop.Token);
            }
        }

        private byte[]? Answer(byte[] r)
        {
            if (r[0] == 0x31)
                return [0xFF, 0xFF, 0xFF, 0xFF, 0x66, 0x0A, 127, 0, 0, 1, (byte)(Port >> 8), (byte)Port, 0, 0, 0, 0, 0, 0];
            var challengeAt = r[4] == 0x54 ? 25 : 5;
            if (r.Length < challengeAt + 4 || BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(challengeAt)) != Challenge)
            {
                Interlocked.Increment(ref ChallengesSent);
                return [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. BitConverter.GetBytes(Challenge)];
            }
            return r[4] == 0x54
                ? [0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, .. Strings("Test Hive", "chernarusplus", "dayz", "DayZ"), 0, 0, 12, 60, 0, (byte)'d', (byte)'l', 0, 1,
                    .. Strings("1.28"), 0x80 | 0x20, .. BitConverter.GetBytes((ushort)2302), .. Strings("battleye,no3rd,privHive,mod")]
                : Rules((1559212036, "CF"), (2116151222, "DayZ-Expansion: Core"));
        }

        /// <summary>
        /// A2S_RULES as DayZ servers answer: a plain rule and the mod block (one DLC hash, mod hashes that need
        /// escaping), escaped and cut into 16-byte chunks, sent last chunk first.
        /// </summary>
        private static byte[] Rules(params (uint Id, string Name)[] mods)
        {
            byte[] message = [2, 0, 1, 0, 9, 9, 9, 9, (byte)mods.Length, .. mods.SelectMany(m => (byte[])[0, 1, 0xFF, 7, 4, .. BitConverter.GetBytes(m.Id), (byte)m.Name.Length, .. Encoding.UTF8.GetBytes(m.Name)]), 0];
            var chunks = message.SelectMany(b => b switch { 0 => new byte[] { 1, 2 }, 1 => [1, 1], 0xFF => [1, 3], _ => [b] }).Chunk(16).ToList();
            return [0xFF, 0xFF, 0xFF, 0xFF, 0x45, (byte)(chunks.Count + 1), 0, .. Strings("island", "chernarusplus"),
                .. chunks.Select((chunk, i) => (byte[])[(byte)(i + 1), (byte)chunks.Count, 0, .. chunk, 0]).Reverse().SelectMany(b => b)];
        }

        private static byte[] Strings(params string[] values) => Encoding.UTF8.GetBytes(string.Concat(values.Select(v => v + "\0")));

        public void Dispose()
        {
            _stop.Cancel();
            _udp.Dispose();
        }
    }
}
