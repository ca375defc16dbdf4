// A stand-in for the platform's web API (the host behind LAUNCHER_API_URL), used for local runs and tests of the
// launcher. It serves the routes that Launcher.Api.PlatformApiClient calls from the JSON files in data/
// beside it (servers, stored population samples, launcher config with its announcement, status notice and newest
// launcher version) and computes every answer from them and the clock: catalogue pages, launch manifests that
// expire five minutes after they are issued, history and intelligence windows, trends and refresh results. For the
// version the config names it serves a small update package at updates/launcher-<version>.sh: a shell script,
// generated per request, that records "installed <version> at <date>" in launcher-<version>.installed next
// to itself. It listens where --urls or ASPNETCORE_URLS says, else on http://127.0.0.1:5080.
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
T Read<T>(string name) =>
    JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)), json)!;
var servers = Read<List<StoredServer>>("servers.json");
var samples = Read<Dictionary<string, StoredSamples>>("samples.json");
var config = Read<JsonElement>("config.json");

StoredServer? Find(string id) => servers.Find(s => s.Id == id);

object Summary(StoredServer s) => new
{
    s.Id, s.GameId, s.Name, s.Map, s.Region, s.Players, s.MaxPlayers, s.Endpoint,
    ModCount = s.Mods.Count, Modded = s.Mods.Count > 0,
    s.Official, s.Verified, s.Passworded, s.Secure, s.BattlEye, s.FirstPerson,
};

IEnumerable<object> Mods(StoredServer s) =>
    s.Mods.Select((m, i) => new { m.WorkshopId, m.Name, LoadOrder = i, Provider = "steam" });

// The stored samples as timed points: sample i was taken startMinutesAgo - i * interval minutes before now;
// a null count is a sample where the server did not answer.
List<Sample> SamplesOf(StoredServer s, DateTimeOffset now)
{
    if (!samples.TryGetValue(s.Id, out var stored)) return [];
    var start = now.AddMinutes(-stored.StartMinutesAgo);
    var list = new List<Sample>(stored.Players.Count);
    for (var i = 0; i < stored.Players.Count; i++)
    {
        var at = start.AddMinutes(i * stored.IntervalMinutes);
        if (at > now) break;
        var capacity = stored.Capacity?.LastOrDefault(c => c.Index <= i)?.MaxPlayers ?? s.MaxPlayers;
        list.Add(new Sample(at, stored.Players[i], capacity));
    }
    return list;
}

List<Sample> Since(List<Sample> list, DateTimeOffset from) => list.FindAll(x => x.At >= from);

object Window(List<Sample> list)
{
    var online = list.Where(x => x.Players is not null).ToList();
    return new
    {
        SampleCount = list.Count,
        AveragePlayers = online.Count == 0 ? (double?)null : Math.Round(online.Average(x => x.Players!.Value), 2),
        PeakPlayers = online.Count == 0 ? null : online.Max(x => x.Players),
        AvailabilityPercent = list.Count == 0 ? (double?)null : Math.Round(100.0 * online.Count / list.Count, 2),
        BusiestHourUtc = online.Count == 0 ? (int?)null : online.GroupBy(x => x.At.UtcDateTime.Hour)
            .OrderByDescending(g => g.Average(x => x.Players!.Value)).ThenBy(g => g.Key).First().Key,
    };
}

IEnumerable<object> Points(List<Sample> list) =>
    list.Where(x => x.Players is not null).Select(x => new { x.At, Players = x.Players!.Value });

// Compares the average of the last three hours with the rest of the last day.
string Trend(List<Sample> day, DateTimeOffset now)
{
    var recent = day.Where(x => x.Players is not null && x.At > now.AddHours(-3)).ToList();
    var earlier = day.Where(x => x.Players is not null && x.At <= now.AddHours(-3)).ToList();
    if (recent.Count == 0 || earlier.Count == 0) return "unknown";
    var before = earlier.Average(x => x.Players!.Value);
    var change = recent.Average(x => x.Players!.Value) - before;
    return Math.Abs(change) < Math.Max(2, before * 0.1) ? "steady" : change > 0 ? "rising" : "falling";
}

app.MapGet("/config", () => config);

// Only the version the config names has a package; the script is written for that version at request time.
app.MapGet("/updates/launcher-{version}.sh", (string version) =>
{
    var offered = config.TryGetProperty("launcherUpdate", out var update) && update.TryGetProperty("version", out var v)
        ? v.GetString() : null;
    if (offered is null || version != offered || !Version.TryParse(version, out _)) return Results.NotFound();
    var script = $"""
        #!/bin/sh
        # Launcher {version} update package, served by the platform stand-in at {DateTimeOffset.UtcNow:u}.
        # Installing only records itself in launcher-{version}.installed next to this script.
        printf 'installed %s at %s\n' '{version}' "$(date -u '+%Y-%m-%d %H:%M:%SZ')" >> "$(dirname "$0")/launcher-{version}.installed"

        """;
    return Results.Bytes(Encoding.UTF8.GetBytes(script), "application/octet-stream");
});

app.MapGet("/servers", (int? offset, int? limit) =>
{
    var skip = Math.Clamp(offset ?? 0, 0, servers.Count);
    var take = Math.Clamp(limit ?? 500, 1, 1000);
    return new { Total = servers.Count, Items = servers.Skip(skip).Take(take).Select(Summary) };
});

app.MapGet("/servers/{id}", (string id) => Find(id) is { } s ? Results.Ok(Summary(s)) : Results.NotFound());

app.MapGet("/servers/{id}/mods", (string id) => Find(id) is { } s ? Results.Ok(Mods(s)) : Results.NotFound());

app.MapGet("/servers/{id}/manifest", (string id) =>
{
    if (Find(id) is not { } s) return Results.NotFound();
    var now = DateTimeOffset.UtcNow;
    return Results.Ok(new
    {
        ServerId = s.Id, s.GameId, IssuedAt = now, ExpiresAt = now.AddMinutes(5),
        Fields = new { Address = s.Endpoint.Host, s.Endpoint.Port, PasswordRequired = s.Passworded, Mods = Mods(s) },
    });
});

app.MapGet("/servers/{id}/history", (string id, int? hours) =>
{
    if (Find(id) is not { } s) return Results.NotFound();
    var now = DateTimeOffset.UtcNow;
    var list = SamplesOf(s, now);
    var changes = list.Zip(list.Skip(1)).Where(p => p.First.MaxPlayers != p.Second.MaxPlayers)
        .Select(p => new { From = p.First.MaxPlayers, To = p.Second.MaxPlayers, p.Second.At });
    return Results.Ok(new
    {
        ServerId = s.Id, GeneratedAt = now,
        Last24Hours = Window(Since(list, now.AddHours(-24))), Last7Days = Window(Since(list, now.AddDays(-7))),
        Points = Points(Since(list, now.AddHours(-Math.Clamp(hours ?? 24, 1, 720)))), CapacityChanges = changes,
    });
});

app.MapGet("/servers/{id}/intelligence", (string id) =>
{
    if (Find(id) is not { } s) return Results.NotFound();
    var now = DateTimeOffset.UtcNow;
    var list = SamplesOf(s, now);
    var (day, week, month) = (Since(list, now.AddHours(-24)), Since(list, now.AddDays(-7)), Since(list, now.AddDays(-30)));
    var thisHour = month.Where(x => x.Players is not null && x.At.UtcDateTime.Hour == now.UtcDateTime.Hour).ToList();
    return Results.Ok(new
    {
        ServerId = s.Id, Last24Hours = Window(day), Last7Days = Window(week), Last30Days = Window(month),
        Current = new
        {
            s.Players, Trend = Trend(day, now),
            TypicalPlayersThisHour = thisHour.Count == 0 ? (double?)null : Math.Round(thisHour.Average(x => x.Players!.Value), 1),
        },
        CollectedSince = list.Count == 0 ? (DateTimeOffset?)null : list[0].At,
        Last24HourPoints = Points(day), Last7DayPoints = Points(week), Last30DayPoints = Points(month),
    });
});

app.MapPost("/servers/{id}/refresh", (string id) =>
{
    if (Find(id) is not { } s) return Results.NotFound();
    var last = SamplesOf(s, DateTimeOffset.UtcNow).LastOrDefault();
    return Results.Ok(new { Server = Summary(s), Online = last is null || last.Players is not null, RulesError = (string?)null, ModCount = s.Mods.Count });
});

app.Run();

record Endpoint(string Host, int Port, int QueryPort);
record StoredMod(string WorkshopId, string Name);
record StoredServer(string Id, string GameId, string Name, string Map, string Region, int Players, int MaxPlayers,
    Endpoint Endpoint, bool Official, bool Verified, bool Passworded, bool Secure, bool BattlEye, bool FirstPerson,
    List<StoredMod> Mods);
record CapacityFrom(int Index, int MaxPlayers);
record StoredSamples(int StartMinutesAgo, int IntervalMinutes, List<int?> Players, List<CapacityFrom>? Capacity);
record Sample(DateTimeOffset At, int? Players, int MaxPlayers);
