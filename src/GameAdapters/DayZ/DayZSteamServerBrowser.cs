using System.Buffers.Binary;
using System.Net;
using System.Numerics;
using System.Text;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// Finds and reads DayZ servers straight from Steam: the master server lists the servers' query
/// endpoints, and each game server answers A2S_INFO and A2S_RULES. Servers found this way get the
/// id "steam:&lt;host&gt;:&lt;query port&gt;" (the port is the query port, because the id is what
/// the rules and info queries are sent to; the game port is in <see cref="ServerEndpoint.Port"/>).
/// </summary>
public static class DayZSteamServerBrowser
{
    private const string IdPrefix = "steam:";
    private const string DefaultMaster = "hl2master.steampowered.com:27011";
    private const string DayZFilter = @"\appid\221100";

    /// <summary>Reads a "steam:&lt;host&gt;:&lt;query port&gt;" id; false for any other id.</summary>
    public static bool TryParseSteamId(string id, out string address, out int port)
    {
        address = "";
        port = 0;
        if (!id.StartsWith(IdPrefix, StringComparison.Ordinal))
            return false;
        var separator = id.LastIndexOf(':');
        if (separator <= IdPrefix.Length
            || !int.TryParse(id.AsSpan(separator + 1), out port) || port is <= 0 or > 65535)
        {
            port = 0;
            return false;
        }
        address = id[IdPrefix.Length..separator];
        return true;
    }

    /// <summary>
    /// The query endpoint of a server that is refreshed by direct query: only servers with a
    /// "steam:" id. Servers listed by the platform API keep being refreshed through the API, even
    /// when their endpoint carries a query port.
    /// </summary>
    public static bool TryResolveQueryTarget(ServerSummary server, out string host, out int port) =>
        TryParseSteamId(server.Id, out host, out port);

    /// <summary>
    /// Lists DayZ servers from the master server named by LAUNCHER_STEAM_MASTER ("host:port"),
    /// else Steam's own, page by page until the 0.0.0.0:0 terminator, then asks each server for
    /// A2S_INFO, 16 at a time. Servers that do not answer are left out. Progress reports the
    /// servers asked so far out of those listed.
    /// </summary>
    public static async Task<CompactServerCatalogue> QueryAsync(IProgress<(int Loaded, int? Total)> progress, CancellationToken ct)
    {
        var setting = Environment.GetEnvironmentVariable("LAUNCHER_STEAM_MASTER");
        var masterAddress = string.IsNullOrWhiteSpace(setting) ? DefaultMaster : setting.Trim();
        var separator = masterAddress.LastIndexOf(':');
        if (separator <= 0 || !int.TryParse(masterAddress.AsSpan(separator + 1), out var masterPort))
            throw new InvalidOperationException($"LAUNCHER_STEAM_MASTER must be host:port, not \"{masterAddress}\".");
        var master = await A2sClient.ResolveAsync(masterAddress[..separator], masterPort, ct);

        var endpoints = new List<IPEndPoint>();
        var seed = "0.0.0.0:0";
        while (true)
        {
            var page = await A2sClient.QueryMasterPageAsync(master, seed, DayZFilter, ct);
            var done = page.Count == 0 || page[^1].Port == 0 && page[^1].Address.Equals(IPAddress.Any);
            endpoints.AddRange(done ? page.SkipLast(1) : page);
            var next = page.Count > 0 ? page[^1].ToString() : seed;
            if (done || next == seed)
                break;
            seed = next;
        }
        var servers = endpoints.Distinct().ToList();
        progress.Report((0, servers.Count));

        var asked = 0;
        using var gate = new SemaphoreSlim(16);
        var summaries = await Task.WhenAll(servers.Select(async endpoint =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var info = await A2sClient.QueryInfoAsync(endpoint, ct);
                return ToSummary(endpoint.Address.ToString(), endpoint.Port, info);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
            finally
            {
                gate.Release();
                progress.Report((Interlocked.Increment(ref asked), servers.Count));
            }
        }));

        var catalogue = new CompactServerCatalogue(summaries.Length);
        foreach (var summary in summaries)
        {
            if (summary is not null)
                catalogue.AddOrUpdate(summary);
        }
        return catalogue;
    }

    /// <summary>
    /// Reads the server's Workshop mods from its A2S_RULES. DayZ servers publish them as one binary
    /// message in the rules whose two-byte name is a chunk's index (from 1) and the chunk count: the
    /// chunks are joined in index order and unescaped in one pass (01 01 → 01, 01 02 → 00, 01 03 → FF).
    /// The little-endian message holds the protocol version, overflow flags, DLC flags with one hash per
    /// set bit, then the mod count and per mod its hash, a length byte whose low 4 bits give the size of
    /// the Workshop id, the id and the UTF-8 name, in load order. No chunks means a vanilla server.
    /// Throws when the server does not answer.
    /// </summary>
    public static async Task<IReadOnlyList<ModReference>> ReadModsAsync(string host, int port, CancellationToken ct)
    {
        var rules = await A2sClient.QueryRulesAsync(await A2sClient.ResolveAsync(host, port, ct), ct);
        var joined = Encoding.Latin1.GetBytes(string.Concat(rules.Where(r => r.Key.Length == 2).OrderBy(r => r.Key[0]).Select(r => r.Value)));
        if (joined.Length == 0)
            return [];
        var message = new List<byte>(joined.Length);
        for (var i = 0; i < joined.Length; i++)
            message.Add(joined[i] != 1 ? joined[i] : joined[++i] switch { 2 => (byte)0, 3 => (byte)0xFF, var b => b });
        var data = message.ToArray();
        var pos = 4 + 4 * BitOperations.PopCount(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)));
        var count = data[pos++];
        var mods = new List<ModReference>(count);
        for (var i = 0; i < count; i++)
        {
            var idLength = data[pos + 4] & 0x0F; // after the mod's hash
            var workshopId = new BigInteger(data.AsSpan(pos + 5, idLength), isUnsigned: true);
            pos += 5 + idLength;
            mods.Add(new ModReference(workshopId.ToString(), Encoding.UTF8.GetString(data, pos + 1, data[pos]), i));
            pos += 1 + data[pos];
        }
        return mods;
    }

    /// <summary>
    /// Asks the server for A2S_INFO again and reads its mod count from A2S_RULES (a rules read
    /// that fails keeps the previous count). The id is built again from the query endpoint.
    /// </summary>
    public static async Task<ServerSummary> RefreshAsync(ServerSummary server, CancellationToken ct)
    {
        if (!TryResolveQueryTarget(server, out var host, out var port))
            throw new InvalidOperationException("This server cannot be queried directly.");
        var info = await A2sClient.QueryInfoAsync(await A2sClient.ResolveAsync(host, port, ct), ct);
        var refreshed = ToSummary(host, port, info);
        int modCount;
        try { modCount = (await ReadModsAsync(host, port, ct)).Count; }
        catch (Exception ex) when (ex is not OperationCanceledException) { modCount = server.ModCount; }
        return refreshed with { ModCount = modCount, Modded = refreshed.Modded || modCount > 0 };
    }

    /// <summary>
    /// Drops entries that cannot be real servers: a blank name, a negative player count, or
    /// more players than slots (servers that inflate their count to climb the list). Removes them
    /// from <paramref name="catalogue"/> itself and returns it.
    /// </summary>
    public static CompactServerCatalogue FilterFakeServers(CompactServerCatalogue catalogue)
    {
        var fakeIds = catalogue.Summaries
            .Where(s => string.IsNullOrWhiteSpace(s.Name) || s.Players < 0 || s.Players > s.MaxPlayers)
            .Select(s => s.Id)
            .ToList();
        foreach (var id in fakeIds)
            catalogue.Remove(id);
        return catalogue;
    }

    /// <summary>
    /// Builds a summary from A2S_INFO. The keywords DayZ servers publish decide the flags:
    /// "battleye" → BattlEye, "no3rd" → first person only, "privHive" → community (else official),
    /// "mod" → modded. Region is unknown (""); the mod count comes from the rules, read later.
    /// </summary>
    private static ServerSummary ToSummary(string host, int queryPort, A2sInfo info)
    {
        bool Has(string keyword) => info.Keywords.Contains(keyword, StringComparer.OrdinalIgnoreCase);
        return new ServerSummary(
            $"{IdPrefix}{host}:{queryPort}", "dayz", info.Name, info.Map, "",
            info.Players, info.MaxPlayers,
            new ServerEndpoint(host, info.GamePort ?? queryPort, queryPort),
            ModCount: 0, Modded: Has("mod"), Official: !Has("privHive"), Verified: false,
            Passworded: info.Passworded, Secure: info.Secure, BattlEye: Has("battleye"), FirstPerson: Has("no3rd"));
    }
}
