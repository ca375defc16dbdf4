using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Launcher.GameAdapters.DayZ;

/// <summary>Answer of a game server to A2S_INFO, with the fields the server browser uses.</summary>
internal sealed record A2sInfo(string Name, string Map, int Players, int MaxPlayers, bool Passworded, bool Secure,
    int? GamePort, IReadOnlyList<string> Keywords);

/// <summary>
/// Valve's Source query protocol over UDP: the master-server list query, A2S_INFO and A2S_RULES.
/// Every exchange waits at most <see cref="Timeout"/> for one datagram and answers a
/// S2C_CHALLENGE (0x41) reply by sending the request again with the challenge. Multi-packet
/// answers (header FE FF FF FF) are not read and throw <see cref="InvalidDataException"/>.
/// </summary>
internal static class A2sClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1.5);

    private static readonly byte[] InfoRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. Encoding.ASCII.GetBytes("Source Engine Query\0")];
    private static readonly byte[] RulesRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x56];
    private static readonly byte[] NoChallenge = [0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>Resolves a host name or address to an IPv4 endpoint.</summary>
    public static async Task<IPEndPoint> ResolveAsync(string host, int port, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var address))
            return new IPEndPoint(address, port);
        var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
        return addresses.Length > 0
            ? new IPEndPoint(addresses[0], port)
            : throw new InvalidOperationException($"{host} could not be resolved.");
    }

    /// <summary>A2S_INFO (0x54); the first request carries no challenge, as old servers expect.</summary>
    public static async Task<A2sInfo> QueryInfoAsync(IPEndPoint endpoint, CancellationToken ct) =>
        ParseInfo(await ExchangeAsync(endpoint, InfoRequest, [], 0x49, ct));

    /// <summary>A2S_RULES (0x56), first sent with the challenge FF FF FF FF.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> QueryRulesAsync(IPEndPoint endpoint, CancellationToken ct) =>
        ParseRules(await ExchangeAsync(endpoint, RulesRequest, NoChallenge, 0x45, ct));

    /// <summary>
    /// One page of the master-server query (0x31, region 0xFF = all): the addresses after
    /// <paramref name="seed"/> ("ip:port"), ending with 0.0.0.0:0 on the last page.
    /// </summary>
    public static async Task<IReadOnlyList<IPEndPoint>> QueryMasterPageAsync(
        IPEndPoint master, string seed, string filter, CancellationToken ct)
    {
        byte[] request = [0x31, 0xFF, .. Encoding.ASCII.GetBytes(seed + "\0" + filter + "\0")];
        using var udp = Connect(master);
        var reply = await SendAndReceiveAsync(udp, request, ct);
        // Header FF FF FF FF 66 0A, then 6 bytes per server: IPv4 address and big-endian port.
        if (reply.Length < 6 || reply[4] != 0x66)
            throw new InvalidDataException("The master server sent an unexpected answer.");
        var servers = new List<IPEndPoint>((reply.Length - 6) / 6);
        for (var i = 6; i + 6 <= reply.Length; i += 6)
            servers.Add(new IPEndPoint(new IPAddress(reply.AsSpan(i, 4)), BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(i + 4))));
        return servers;
    }

    /// <summary>
    /// Sends <paramref name="request"/> followed by <paramref name="challenge"/>; a 0x41 reply
    /// is answered once, from the same socket, with the request and the server's challenge.
    /// Returns the answer whose type byte is <paramref name="expected"/>, without the FF FF FF FF
    /// header.
    /// </summary>
    private static async Task<byte[]> ExchangeAsync(IPEndPoint endpoint, byte[] request, byte[] challenge, byte expected, CancellationToken ct)
    {
        using var udp = Connect(endpoint);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var reply = await SendAndReceiveAsync(udp, [.. request, .. challenge], ct);
            if (reply.Length >= 9 && reply[4] == 0x41)
            {
                challenge = reply[5..9];
                continue;
            }
            if (reply.Length < 5 || reply[4] != expected)
                throw new InvalidDataException($"{endpoint} sent an unexpected answer.");
            return reply[4..];
        }
        throw new InvalidDataException($"{endpoint} kept asking for a challenge.");
    }

    private static UdpClient Connect(IPEndPoint endpoint)
    {
        var udp = new UdpClient(endpoint.AddressFamily);
        udp.Connect(endpoint);
        return udp;
    }

    private static async Task<byte[]> SendAndReceiveAsync(UdpClient udp, byte[] datagram, CancellationToken ct)
    {
        var endpoint = udp.Client.RemoteEndPoint;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            await udp.SendAsync(datagram, timeout.Token);
            var reply = (await udp.ReceiveAsync(timeout.Token)).Buffer;
            if (reply.Length < 4 || BinaryPrimitives.ReadInt32LittleEndian(reply) != -1)
                throw new InvalidDataException($"{endpoint} sent a multi-packet or malformed answer.");
            return reply;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{endpoint} did not answer.");
        }
    }

    /// <summary>Parses an A2S_INFO answer starting at its type byte 0x49.</summary>
    private static A2sInfo ParseInfo(byte[] data)
    {
        var pos = 2; // type, protocol
        var name = ReadString(data, ref pos);
        var map = ReadString(data, ref pos);
        ReadString(data, ref pos); // folder
        ReadString(data, ref pos); // game
        pos += 2; // Steam app id (16 bits)
        int players = data[pos], maxPlayers = data[pos + 1];
        var passworded = data[pos + 5] == 1;
        var secure = data[pos + 6] == 1;
        pos += 7; // players, max, bots, type, environment, visibility, VAC
        ReadString(data, ref pos); // version
        int? gamePort = null;
        var keywords = Array.Empty<string>();
        if (pos < data.Length)
        {
            var flags = data[pos++];
            if ((flags & 0x80) != 0) { gamePort = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos)); pos += 2; }
            if ((flags & 0x10) != 0) pos += 8; // server Steam id
            if ((flags & 0x40) != 0) { pos += 2; ReadString(data, ref pos); } // SourceTV port and name
            if ((flags & 0x20) != 0)
                keywords = ReadString(data, ref pos).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        return new A2sInfo(name, map, players, maxPlayers, passworded, secure, gamePort, keywords);
    }

    /// <summary>
    /// Parses an A2S_RULES answer starting at its type byte 0x45: a 16-bit count, then name/value pairs.
    /// Names, and the values of two-byte names (binary chunks), are read as Latin-1, one char per byte;
    /// other values as UTF-8 text.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseRules(byte[] data)
    {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(1));
        var rules = new Dictionary<string, string>(count, StringComparer.Ordinal);
        var pos = 3;
        for (var i = 0; i < count && pos < data.Length; i++)
        {
            var key = ReadString(data, ref pos, Encoding.Latin1);
            rules[key] = ReadString(data, ref pos, key.Length == 2 ? Encoding.Latin1 : Encoding.UTF8);
        }
        return rules;
    }

    private static string ReadString(byte[] data, ref int pos, Encoding? encoding = null)
    {
        var end = Array.IndexOf(data, (byte)0, pos);
        if (end < 0)
            throw new InvalidDataException("A server answer ended inside a string.");
        var value = (encoding ?? Encoding.UTF8).GetString(data, pos, end - pos);
        pos = end + 1;
        return value;
    }
}
