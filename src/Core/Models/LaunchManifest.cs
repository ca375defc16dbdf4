namespace Launcher.Core.Models;

/// <summary>What the game needs to join: the address and port, whether a password is asked, and the mods.</summary>
public sealed record LaunchManifestFields(string Address, int Port, bool PasswordRequired, IReadOnlyList<ModReference> Mods);

/// <summary>Join data for one server, valid from IssuedAt until ExpiresAt.</summary>
public sealed record LaunchManifest(
    string ServerId,
    string GameId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    LaunchManifestFields Fields)
{
    /// <summary>
    /// Builds a manifest for a Steam-discovered server from its summary: address and port from its
    /// endpoint, a password requirement from Passworded, valid for ten minutes from now. Throws
    /// ArgumentException when the server has no endpoint.
    /// </summary>
    public static LaunchManifest ForSteamServer(ServerSummary server, IReadOnlyList<ModReference> mods)
    {
        var endpoint = server.Endpoint
            ?? throw new ArgumentException($"Server {server.Id} has no address.", nameof(server));
        var now = DateTimeOffset.UtcNow;
        return new LaunchManifest(
            server.Id,
            server.GameId,
            now,
            now.AddMinutes(10),
            new LaunchManifestFields(endpoint.Host, endpoint.Port, server.Passworded, mods));
    }
}
