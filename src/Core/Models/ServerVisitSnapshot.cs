namespace Launcher.Core.Models;

/// <summary>What a server looked like at the last successful join, used to show changes since then.</summary>
public sealed record ServerVisitSnapshot(
    string ServerId,
    string Name,
    string Map,
    int MaxPlayers,
    IReadOnlyList<string> WorkshopModIds,
    DateTimeOffset RecordedAt);
