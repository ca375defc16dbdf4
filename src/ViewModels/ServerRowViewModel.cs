using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// One row of the server list. The labels are read from the current <see cref="Server"/>, so
/// <see cref="ApplyServer"/> updates the row in place (rows are matched by id and reused rather
/// than recreated); the ping and the favourite, featured and refreshing flags are kept apart from
/// the summary.
/// </summary>
public sealed partial class ServerRowViewModel : ViewModelBase
{
    private ServerSummary _server;
    private int? _ping;

    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private bool _isFeatured;
    [ObservableProperty] private bool _isRefreshing;

    public ServerRowViewModel(ServerSummary server, bool isFavorite)
    {
        _server = server;
        _isFavorite = isFavorite;
    }

    /// <summary>The summary shown by the row; replaced only through <see cref="ApplyServer"/>.</summary>
    public ServerSummary Server => _server;

    /// <summary>The server id; it can change when a refresh reports the server under a new id.</summary>
    public string Id => _server.Id;

    public string GameId => _server.GameId;

    /// <summary>"Arma 3" for the arma3 game id, "DayZ" for any other.</summary>
    public string GameName => _server.GameId == "arma3" ? "Arma 3" : "DayZ";

    public string Name => _server.Name;

    public string Map => _server.Map;

    public string Region => _server.Region;

    /// <summary>Current and maximum players, for example "12/60".</summary>
    public string Players => $"{_server.Players}/{_server.MaxPlayers}";

    /// <summary>"1 mod" for one, "3 mods" for more; without a known count "Modded" or "Vanilla".</summary>
    public string ModsLabel => _server.ModCount switch
    {
        <= 0 => _server.Modded ? "Modded" : "Vanilla",
        1 => "1 mod",
        var count => $"{count} mods"
    };

    /// <summary>The last measured round trip in milliseconds; null when unknown or unreachable.</summary>
    public int? Ping => _ping;

    /// <summary>"42 ms", or "—" when the ping is unknown.</summary>
    public string PingLabel => _ping is { } ms ? $"{ms} ms" : "—";

    /// <summary>
    /// Replaces the summary and raises change notifications for it and every label derived from
    /// it; an equal summary changes nothing.
    /// </summary>
    public void ApplyServer(ServerSummary server)
    {
        if (!SetProperty(ref _server, server, nameof(Server)))
        {
            return;
        }

        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(GameId));
        OnPropertyChanged(nameof(GameName));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Map));
        OnPropertyChanged(nameof(Region));
        OnPropertyChanged(nameof(Players));
        OnPropertyChanged(nameof(ModsLabel));
    }

    /// <summary>Stores a ping result (null for a failed or skipped ping) and raises Ping and PingLabel.</summary>
    public void SetPing(int? pingMs)
    {
        if (SetProperty(ref _ping, pingMs, nameof(Ping)))
        {
            OnPropertyChanged(nameof(PingLabel));
        }
    }
}
