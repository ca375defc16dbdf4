using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

/// <summary>Turns player-count samples into the fixed number of values a small graph draws.</summary>
public static class PopulationHistoryGraph
{
    /// <summary>
    /// Splits [start, end) into <paramref name="desiredBuckets"/> equal buckets and returns the peak
    /// player count of each, oldest first. Samples outside the window are ignored. A bucket with
    /// no sample carries the previous bucket's value once a sample has been seen, and is 0 before
    /// the first one, so a quiet hour reads as "unchanged" rather than "empty". No points, no
    /// buckets or an empty window give an empty list. Example: buckets of an hour with samples 5 in
    /// the first and 9 in the third give 5, 5, 9.
    /// </summary>
    public static IReadOnlyList<int> BucketPlayers(
        IReadOnlyList<ServerHistoryPoint> points,
        DateTimeOffset start,
        DateTimeOffset end,
        int desiredBuckets)
    {
        if (points.Count == 0 || desiredBuckets <= 0 || end <= start)
        {
            return [];
        }

        var peaks = new int?[desiredBuckets];
        var bucketTicks = (double)(end - start).Ticks / desiredBuckets;
        foreach (var point in points)
        {
            if (point.At < start || point.At >= end)
            {
                continue;
            }

            var index = Math.Min(desiredBuckets - 1, (int)((point.At - start).Ticks / bucketTicks));
            peaks[index] = Math.Max(peaks[index] ?? 0, point.Players);
        }

        var result = new int[desiredBuckets];
        var carried = 0;
        for (var i = 0; i < desiredBuckets; i++)
        {
            carried = peaks[i] ?? carried;
            result[i] = carried;
        }

        return result;
    }
}
