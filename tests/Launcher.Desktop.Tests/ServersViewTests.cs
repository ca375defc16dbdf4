/*
 * Checks how PopulationHistoryGraph.BucketPlayers turns player-count samples into a fixed number
 * of buckets between a start and an end time.
 */
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Xunit;

namespace Launcher.Desktop.Tests;

public class ServersViewTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public ServersViewTests() => TestEnvironment.Init();

    [Fact]
    public void BucketPlayers_TakesThePeakPerBucketAndCarriesItIntoEmptyBuckets()
    {
        ServerHistoryPoint[] points =
        [
            new(Start.AddMinutes(70), 4),
            new(Start.AddMinutes(80), 9),
            new(Start.AddMinutes(200), 3),
            new(Start.AddHours(-1), 50), // before the window: ignored
            new(Start.AddHours(5), 50),  // at the end (exclusive): ignored
        ];

        // Five buckets over five hours are an hour each. Minutes 70 and 80 fall in bucket 1, whose
        // peak is 9, and bucket 2 carries that 9. Minute 200 falls in bucket 3, giving 3, and
        // bucket 4 carries it. Bucket 0 has nothing earlier, so it stays 0.
        var buckets = PopulationHistoryGraph.BucketPlayers(points, Start, Start.AddHours(5), 5);

        Assert.Equal([0, 9, 9, 3, 3], buckets);
    }

    [Fact]
    public void BucketPlayers_WithoutPoints_IsEmpty()
    {
        // With no points the result is empty, not 48 zeros.
        Assert.Empty(PopulationHistoryGraph.BucketPlayers([], Start, Start.AddDays(7), 48));
    }
}
