namespace Launcher.Core.Models;

/// <summary>Aggregates over one window; the nullable values are null when there were no samples.</summary>
public sealed record ServerIntelligenceWindow(int SampleCount, double? AveragePlayers, int? PeakPlayers, double? AvailabilityPercent);

/// <summary>
/// The current state: Trend is "rising", "falling" or "steady" (other values mean not enough
/// samples); TypicalPlayersThisHour is the usual count at this hour, when known.
/// </summary>
public sealed record ServerIntelligenceCurrent(int Players, string Trend, double? TypicalPlayersThisHour);

/// <summary>Long-range population statistics of one server, with the points behind each chart range.</summary>
public sealed record ServerIntelligence(
    string ServerId,
    ServerIntelligenceWindow Last24Hours,
    ServerIntelligenceWindow Last7Days,
    ServerIntelligenceWindow Last30Days,
    ServerIntelligenceCurrent Current,
    DateTimeOffset? CollectedSince,
    IReadOnlyList<ServerHistoryPoint> Last24HourPoints,
    IReadOnlyList<ServerHistoryPoint> Last7DayPoints,
    IReadOnlyList<ServerHistoryPoint> Last30DayPoints);
