// Stand-in for the Steam master server and DayZ game servers, used for local runs and tests.
// Reads data/servers.json beside the program and answers on 127.0.0.1, until killed:
//  - the master-server query (0x31) on --master-port (default 27011), listing the servers'
//    query endpoints a few per page, ending with 0.0.0.0:0;
//  - A2S_INFO (0x54) and A2S_RULES (0x56) on each server's query port, both behind a
//    per-client challenge (0x41). Servers with "answersRules": false ignore A2S_RULES.
// The rules hold a few plain rules and, as DayZ servers publish it, the server's mods as one binary
// little-endian message (protocol 2, no DLC, the mods in load order, no signatures), escaped
// (01 -> 01 01, 00 -> 01 02, FF -> 01 03) and cut into chunks of 124 bytes, each a rule whose
// two-byte name is the chunk's index (from 1) and the chunk count.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

const int MasterPageSize = 4;
var masterPort = 27011;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--master-port") masterPort = int.Parse(args[i + 1]);
}

var dataPath = Path.Combine(AppContext.BaseDirectory, "data", "servers.json");
var data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))
    ?? throw new InvalidDataException($"{dataPath} is empty.");

var loops = data.Servers.Select(server => ServeAsync(server.QueryPort, (request, challenges, client) => AnswerServer(server, request, challenges, client))).ToList();
loops.Add(ServeAsync(masterPort, (request, _, _) => AnswerMaster(request)));
Console.WriteLine($"GameServers stand-in: master on 127.0.0.1:{masterPort}, {data.Servers.Count} servers on query ports {string.Join(", ", data.Servers.Select(s => s.QueryPort))}.");
await Task.WhenAll(loops);

// One UDP socket per port; each datagram gets at most one answer.
async Task ServeAsync(int port, Func<byte[], ConcurrentDictionary<IPEndPoint, int>, IPEndPoint, byte[]?> answer)
{
    using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    var challenges = new ConcurrentDictionary<IPEndPoint, int>();
    while (true)
    {
        UdpReceiveResult received;
        try { received = await udp.ReceiveAsync(); }
        catch (SocketException) { continue; } // an ICMP error from an earlier reply
        if (answer(received.Buffer, challenges, received.RemoteEndPoint) is { } reply)
            await udp.SendAsync(reply, received.RemoteEndPoint);
    }
}

// Pages through the servers whose app id matches the filter's \appid\, after the seed address.
byte[]? AnswerMaster(byte[] request)
{
    if (request.Length < 2 || request[0] != 0x31) return null;
    var text = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0');
    var seed = text[0];
    var filter = text.Length > 1 ? text[1].Split('\\', StringSplitOptions.RemoveEmptyEntries) : [];
    var appIdIndex = Array.IndexOf(filter, "appid");
    if (appIdIndex >= 0 && (appIdIndex + 1 >= filter.Length || filter[appIdIndex + 1] != data.AppId.ToString()))
        return [0xFF, 0xFF, 0xFF, 0xFF, 0x66, 0x0A, 0, 0, 0, 0, 0, 0];

    var endpoints = data.Servers.Select(s => new IPEndPoint(IPAddress.Loopback, s.QueryPort)).ToList();
    var start = seed == "0.0.0.0:0" ? 0 : endpoints.FindIndex(e => e.ToString() == seed) + 1;
    var page = endpoints.Skip(start).Take(MasterPageSize).ToList();
    if (start + page.Count >= endpoints.Count) page.Add(new IPEndPoint(IPAddress.Any, 0));
    var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x66, 0x0A };
    foreach (var endpoint in page)
    {
        reply.AddRange(endpoint.Address.GetAddressBytes());
        reply.Add((byte)(endpoint.Port >> 8));
        reply.Add((byte)endpoint.Port);
    }
    return [.. reply];
}

// Answers A2S_INFO and A2S_RULES once the client repeats the challenge it was given.
byte[]? AnswerServer(GameServer server, byte[] request, ConcurrentDictionary<IPEndPoint, int> challenges, IPEndPoint client)
{
    if (request.Length < 5 || BinaryPrimitives.ReadInt32LittleEndian(request) != -1) return null;
    var type = request[4];
    if (type == 0x56 && !server.AnswersRules) return null;
    if (type != 0x54 && type != 0x56) return null;
    var challengeAt = type == 0x54 ? 5 + "Source Engine Query\0".Length : 5;
    var sent = request.Length >= challengeAt + 4 ? BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(challengeAt)) : (int?)null;
    if (sent is null || !challenges.TryGetValue(client, out var expected) || sent != expected)
    {
        var challenge = RandomNumberGenerator.GetInt32(int.MaxValue);
        challenges[client] = challenge;
        var reply = new byte[9] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 0, 0, 0, 0 };
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(5), challenge);
        return reply;
    }
    return type == 0x54 ? Info(server) : Rules(server);
}

byte[] Info(GameServer server)
{
    var keywords = new List<string>();
    if (server.BattlEye) keywords.Add("battleye");
    if (server.FirstPerson) keywords.Add("no3rd");
    if (!server.Official) keywords.Add("privHive");
    if (server.Mods.Count > 0) keywords.Add("mod");
    keywords.Add("lqs0");

    using var stream = new MemoryStream();
    using var w = new BinaryWriter(stream);
    w.Write(-1);
    w.Write((byte)0x49);
    w.Write((byte)17); // protocol
    WriteString(w, server.Name);
    WriteString(w, server.Map);
    WriteString(w, "dayz");
    WriteString(w, "DayZ");
    w.Write((short)(data.AppId & 0xFFFF)); // the 16-bit id field cannot hold DayZ's app id
    w.Write((byte)server.Players);
    w.Write((byte)server.MaxPlayers);
    w.Write((byte)0); // bots
    w.Write((byte)'d'); // dedicated
    w.Write((byte)'w'); // Windows
    w.Write((byte)(server.Passworded ? 1 : 0));
    w.Write((byte)(server.Vac ? 1 : 0));
    WriteString(w, "1.28.160000");
    w.Write((byte)(0x80 | 0x20 | 0x01)); // game port, keywords, game id
    w.Write((ushort)server.GamePort);
    WriteString(w, string.Join(',', keywords));
    w.Write((long)data.AppId);
    w.Flush();
    return stream.ToArray();
}

byte[] Rules(GameServer server)
{
    var plain = new (string Name, string Value)[] { ("dedicated", "1"), ("island", server.Map), ("platform", "win"), ("requiredVersion", "128") };
    var message = new List<byte> { 2, 0, 0, 0, (byte)server.Mods.Count };
    foreach (var mod in server.Mods)
    {
        var name = Encoding.UTF8.GetBytes(mod.Name);
        message.AddRange([0, 0, 0, 0, 4, .. BitConverter.GetBytes(uint.Parse(mod.Id)), (byte)name.Length, .. name]); // hash, id length, id, name
    }
    message.Add(0); // signatures
    var chunks = message.SelectMany(b => b switch { 1 => new byte[] { 1, 1 }, 0 => [1, 2], 0xFF => [1, 3], _ => [b] }).Chunk(124).ToList();
    var rules = plain.Select(r => (Encoding.UTF8.GetBytes(r.Name), Encoding.UTF8.GetBytes(r.Value)))
        .Concat(chunks.Select((chunk, i) => (new[] { (byte)(i + 1), (byte)chunks.Count }, chunk)));
    using var stream = new MemoryStream();
    using var w = new BinaryWriter(stream);
    w.Write(-1);
    w.Write((byte)0x45);
    w.Write((short)(plain.Length + chunks.Count));
    foreach (var (name, value) in rules)
    {
        w.Write(name);
        w.Write((byte)0);
        w.Write(value);
        w.Write((byte)0);
    }
    w.Flush();
    return stream.ToArray();
}

static void WriteString(BinaryWriter w, string value)
{
    w.Write(Encoding.UTF8.GetBytes(value));
    w.Write((byte)0);
}

record ServerData(int AppId, List<GameServer> Servers);

record GameServer(string Name, string Map, int Players, int MaxPlayers, int GamePort, int QueryPort, bool Passworded,
    bool Vac, bool BattlEye, bool FirstPerson, bool Official, List<ModEntry> Mods, bool AnswersRules = true);

record ModEntry(string Id, string Name);
