namespace Launcher.Core.Models;

/// <summary>Where a server is reached: Host and Port for joining, QueryPort for Steam queries.</summary>
public sealed record ServerEndpoint(string Host, int Port, int QueryPort);

/// <summary>
/// One catalogue entry. Value equality lets the list skip rows whose summary did not change.
/// Endpoint is null when the server has no known address.
/// </summary>
public sealed record ServerSummary(
    string Id,
    string GameId,
    string Name,
    string Map,
    string Region,
    int Players,
    int MaxPlayers,
    ServerEndpoint? Endpoint,
    int ModCount,
    bool Modded,
    bool Official,
    bool Verified,
    bool Passworded,
    bool Secure,
    bool BattlEye,
    bool FirstPerson);
