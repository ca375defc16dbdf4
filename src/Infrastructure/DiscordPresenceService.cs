using DiscordRPC;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>Discord Rich Presence settings from the platform configuration.</summary>
public sealed record DiscordLauncherConfig(bool Enabled, string? ApplicationId, string? LargeImageKey);

/// <summary>
/// Shows what the user does in the launcher as Discord Rich Presence ("Browsing servers", "Playing on …") through the
/// DiscordRichPresence package. With no Discord client running the connection simply stays pending and nothing is
/// shown. Presence is sent only while the user's setting allows it; the last presence is kept so that switching the
/// setting back on restores it. A Discord "Join" on a friend's presence raises <see cref="JoinRequested"/> with the
/// server id carried in the join secret. Safe to call from any thread.
/// </summary>
public sealed class DiscordPresenceService : IDisposable
{
    // Discord rejects longer details/state strings and secrets (128 bytes); names are cut well below that.
    private const int MaxTextLength = 100;
    private const int MaxSecretLength = 128;
    private readonly object _gate = new();
    private DiscordRpcClient? _client;
    private RichPresence? _presence;
    private string? _largeImageKey;
    private bool _userEnabled = true;

    /// <summary>Raised (on a Discord thread) with the server id when the user joins a friend through Discord.</summary>
    public event Action<string>? JoinRequested;

    /// <summary>True once a client was created and started for a configured application id.</summary>
    public bool IsInitialized
    {
        get
        {
            lock (_gate)
                return _client is { IsInitialized: true, IsDisposed: false };
        }
    }

    /// <summary>
    /// Creates and starts the Discord client for <paramref name="config"/>'s application id, registering the join
    /// handler (and Discord's own URI scheme, which Join needs; when that fails, presence works without Join). A
    /// disabled config or a missing id leaves the service uninitialized; an already initialized service only takes
    /// the new <paramref name="userEnabled"/> and image key.
    /// </summary>
    public Task InitializeAsync(DiscordLauncherConfig config, bool userEnabled, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _userEnabled = userEnabled;
            _largeImageKey = config.LargeImageKey;
            if (_client is { IsInitialized: true, IsDisposed: false }
                || !config.Enabled
                || string.IsNullOrWhiteSpace(config.ApplicationId))
            {
                return Task.CompletedTask;
            }

            _client?.Dispose();
            var client = new DiscordRpcClient(config.ApplicationId.Trim());
            try
            {
                client.RegisterUriScheme();
            }
            catch (Exception)
            {
                // Without the scheme Discord offers no Join button; presence itself still works.
            }

            client.OnJoin += (_, message) =>
            {
                if (!string.IsNullOrWhiteSpace(message.Secret))
                    JoinRequested?.Invoke(message.Secret);
            };
            client.Initialize();
            if (client.HasRegisteredUriScheme)
                client.Subscribe(EventType.Join);
            _client = client;
            if (_presence is not null && _userEnabled)
                client.SetPresence(_presence);
        }

        return Task.CompletedTask;
    }

    /// <summary>Shows "Browsing servers" for the current game.</summary>
    public Task SetBrowsingAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Apply(new RichPresence
        {
            Details = "Browsing servers",
            State = LauncherProductProfile.Current.GameDisplayName,
            Assets = CreateAssets(),
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows "Playing on &lt;server&gt;" with its map, player count and the time the game started; friends get a
    /// Join button whose secret is the server id (when Discord's URI scheme is registered).
    /// </summary>
    public Task SetPlayingAsync(ServerSummary server, DateTimeOffset startedAt)
    {
        var presence = new RichPresence
        {
            Details = Cut("Playing on " + server.Name),
            State = string.IsNullOrWhiteSpace(server.Map) ? null : Cut(server.Map),
            Timestamps = new Timestamps(startedAt.UtcDateTime),
            Assets = CreateAssets(),
        };
        if (server.Id.Length <= MaxSecretLength)
        {
            var size = Math.Max(1, server.Players);
            presence.Party = new Party { ID = server.Id, Size = size, Max = Math.Max(size, server.MaxPlayers) };
            lock (_gate)
            {
                if (_client?.HasRegisteredUriScheme == true)
                    presence.Secrets = new Secrets { JoinSecret = server.Id };
            }
        }

        Apply(presence);
        return Task.CompletedTask;
    }

    /// <summary>Switching off clears the shown presence; switching on shows the last one again.</summary>
    public Task SetUserEnabledAsync(bool enabled)
    {
        lock (_gate)
        {
            if (_userEnabled == enabled)
                return Task.CompletedTask;
            _userEnabled = enabled;
            if (_client is not { IsInitialized: true, IsDisposed: false })
                return Task.CompletedTask;
            if (!enabled)
                _client.ClearPresence();
            else if (_presence is not null)
                _client.SetPresence(_presence);
        }

        return Task.CompletedTask;
    }

    /// <summary>Clears the presence and closes the connection to Discord.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_client is { IsInitialized: true, IsDisposed: false })
                _client.ClearPresence();
            _client?.Dispose();
            _client = null;
        }
    }

    private void Apply(RichPresence presence)
    {
        lock (_gate)
        {
            _presence = presence;
            if (_userEnabled && _client is { IsInitialized: true, IsDisposed: false })
                _client.SetPresence(presence);
        }
    }

    private Assets? CreateAssets()
    {
        lock (_gate)
        {
            return string.IsNullOrWhiteSpace(_largeImageKey)
                ? null
                : new Assets { LargeImageKey = _largeImageKey, LargeImageText = LauncherProductProfile.Current.ProductName };
        }
    }

    private static string Cut(string text) => text.Length <= MaxTextLength ? text : text[..MaxTextLength];
}
