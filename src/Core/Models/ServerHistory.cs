namespace Launcher.Core.Models;

/// <summary>One player-count sample.</summary>
public sealed record ServerHistoryPoint(DateTimeOffset At, int Players);

/// <summary>
/// Aggregates over a time window; the nullable values are null when there were no samples.
/// BusiestHourUtc is the hour of day (0-23, UTC) with the most players.
/// </summary>
public sealed record ServerHistoryWindow(
    int SampleCount,
    double? AveragePlayers,
    int? PeakPlayers,
    double? AvailabilityPercent,
    int? BusiestHourUtc);

/// <summary>A change of the server's slot count from From to To, seen at At.</summary>
public sealed record ServerCapacityChange(int From, int To, DateTimeOffset At);

/// <summary>Population history of one server as generated at GeneratedAt; points and changes are oldest first.</summary>
public sealed record ServerHistory(
    string ServerId,
    DateTimeOffset GeneratedAt,
    ServerHistoryWindow Last24Hours,
    ServerHistoryWindow Last7Days,
    IReadOnlyList<ServerHistoryPoint> Points,
    IReadOnlyList<ServerCapacityChange> CapacityChanges);
