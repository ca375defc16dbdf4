/*
 * Checks deep-link parsing, runtime game selection, the persisted recent-servers list and the
 * single-instance hand-off of a deep link. The game selection is process-wide, so the one test
 * that changes it puts "dayz" back in a finally block. The collection attribute keeps it from
 * running in parallel with other ProductProfile tests.
 */
using Launcher.Infrastructure;
using Xunit;

namespace Launcher.Desktop.Tests;

// In the ProductProfile collection because one test changes the process-wide game selection.
[Collection("ProductProfile")]
public class InfrastructureTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so TestEnvironment.Init runs before every test in
    /// the class.
    /// </summary>
    public InfrastructureTests() => TestEnvironment.Init();

    /// <summary>
    /// xUnit's per-test token, so awaits stop when the test is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// In the second case, surrounding spaces and quotes are trimmed, scheme and host are
    /// lowercased and the trailing slash is dropped. In the third case, the URI keeps "%20" while
    /// the parsed id is decoded to "x y".
    /// </summary>
    [Theory]
    [InlineData("dayzplatform://server/abc", "dayzplatform://server/abc", "abc")]
    [InlineData(" \"DAYZPLATFORM://Server/abc/\" ", "dayzplatform://server/abc", "abc")]
    [InlineData("arma3platform://server/x%20y", "arma3platform://server/x%20y", "x y")]
    public void DeepLinks_AcceptBothSchemesAndNormalizeThem(string argument, string expected, string expectedId)
    {
        // The input first goes through the profile's external-launch normalisation, the same step
        // command-line input takes, and only then is checked by DeepLinkParser.
        var input = LauncherProductProfile.Current.NormalizeExternalLaunchUri(argument);

        Assert.True(DeepLinkParser.TryNormalizeLaunchUri(input, out var uri));
        Assert.Equal(expected, uri);
        // The null-forgiving operator is sound here, because the previous assertion proved that
        // normalisation succeeded.
        Assert.True(DeepLinkParser.TryParseServerId(uri!, out var serverId));
        Assert.Equal(expectedId, serverId);
    }

    /// <summary>
    /// Rejected forms are null, empty, a non-launcher scheme, the wrong host ("join"), a missing id
    /// and an id with an extra path segment.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("https://server/abc")]
    [InlineData("dayzplatform://join/abc")]
    [InlineData("dayzplatform://server/")]
    [InlineData("dayzplatform://server/a/b")]
    public void DeepLinks_RejectOtherForms(string? input)
    {
        Assert.False(DeepLinkParser.TryNormalizeLaunchUri(input, out var uri));
        // On failure the out value must be null, not a partly normalised string.
        Assert.Null(uri);
    }

    [Fact]
    public void ProductProfile_RuntimeSelectionSwitchesTheProfileAndRejectsUnknownGames()
    {
        try
        {
            // Switching to arma3 must also switch the protocol scheme and the process title.
            LauncherProductProfile.SelectRuntimeGame("arma3");

            Assert.True(LauncherProductProfile.HasRuntimeGameSelection);
            Assert.Equal("arma3", LauncherProductProfile.Current.GameId);
            Assert.Equal("arma3platform", LauncherProductProfile.Current.ProtocolScheme);
            Assert.Equal(LauncherProductProfile.Current.ProductName + " — Arma 3", LauncherProductProfile.ProcessTitle);
            // An unknown game throws, and the next assertion proves the selection stays on arma3.
            Assert.Throws<ArgumentException>(() => LauncherProductProfile.SelectRuntimeGame("minecraft"));
            Assert.Equal("arma3", LauncherProductProfile.Current.GameId);
        }
        finally
        {
            LauncherProductProfile.SelectRuntimeGame("dayz");
        }
    }

    [Fact]
    public async Task RecentServersStore_KeepsNewestFirstWithoutDuplicatesAndAtMostTwenty()
    {
        var store = new RecentServersStore();
        // Clearing the persisted list first keeps entries left by earlier runs out of the counts
        // below.
        await store.SaveAsync([], Ct);
        for (var i = 0; i < 25; i++)
        {
            await store.AddAsync("s" + i, Ct);
        }

        // Trace: 25 adds leave s24…s5, newest first, capped at 20. Re-adding s10 moves it to the
        // front and removes its old entry, so the count stays 20 and s4 stays gone.
        await store.AddAsync("s10", Ct);
        // A fresh store reads the list back, which proves it was persisted and not just held in
        // memory.
        var recent = await new RecentServersStore().LoadAsync(Ct);

        Assert.Equal(20, recent.Count);
        Assert.Equal(new[] { "s10", "s24", "s23" }, recent.Take(3));
        Assert.Single(recent, id => id == "s10");
        Assert.DoesNotContain("s4", recent);
    }

    [Fact]
    public async Task SingleInstance_SecondInstanceForwardsItsDeepLinkToThePrimary()
    {
        // The random suffix gives each run its own coordinator id, so another running launcher or
        // test cannot answer as the primary.
        var applicationId = LauncherProductProfile.Current.ApplicationId + "-" + Guid.NewGuid().ToString("N")[..8];
        using var primary = new SingleInstanceCoordinator(applicationId);
        // RunContinuationsAsynchronously stops TrySetResult from running the test's continuation
        // inline on the listener's callback thread.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        primary.StartListening(link => received.TrySetResult(link));
        // The secondary is created while the primary already holds the id, so it must come up as
        // non-primary.
        using var secondary = new SingleInstanceCoordinator(applicationId);

        Assert.True(primary.IsPrimaryInstance);
        Assert.False(secondary.IsPrimaryInstance);
        Assert.True(secondary.TryNotifyPrimary("dayzplatform://server/abc", TimeSpan.FromSeconds(5)));
        // WaitAsync caps the wait at 5 s and also honours test cancellation.
        Assert.Equal("dayzplatform://server/abc", await received.Task.WaitAsync(TimeSpan.FromSeconds(5), Ct));
    }
}
