using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Xunit;

namespace Launcher.Desktop.Tests;

public class ServersViewTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public ServersViewTests() => TestEnvironment.Init();

    private static ServerSummary Server(string id = "s1", int players = 12, int modCount = 0) =>
        new(id, "dayz", "Alpha", "Chernarus", "EU", players, 60, null, modCount, modCount > 0,
            false, true, false, true, true, false);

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

        var buckets = PopulationHistoryGraph.BucketPlayers(points, Start, Start.AddHours(5), 5);

        Assert.Equal([0, 9, 9, 3, 3], buckets);
    }

    [Fact]
    public void BucketPlayers_WithoutPoints_IsEmpty()
    {
        Assert.Empty(PopulationHistoryGraph.BucketPlayers([], Start, Start.AddDays(7), 48));
    }

    [Theory]
    [InlineData(0, "Vanilla")]
    [InlineData(1, "1 mod")]
    [InlineData(3, "3 mods")]
    public void Row_ModsLabel(int modCount, string expected)
    {
        Assert.Equal(expected, new ServerRowViewModel(Server(modCount: modCount), false).ModsLabel);
    }

    [Fact]
    public void Row_ApplyServerAndSetPing_RaiseTheDependentProperties()
    {
        var row = new ServerRowViewModel(Server(), false);
        var raised = new List<string?>();
        row.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        row.ApplyServer(Server(id: "s2", players: 30, modCount: 2));
        row.SetPing(42);

        Assert.Equal("s2", row.Id);
        Assert.Equal("30/60", row.Players);
        Assert.Equal("2 mods", row.ModsLabel);
        Assert.Equal("42 ms", row.PingLabel);
        Assert.Contains(nameof(ServerRowViewModel.Server), raised);
        Assert.Contains(nameof(ServerRowViewModel.Id), raised);
        Assert.Contains(nameof(ServerRowViewModel.Players), raised);
        Assert.Contains(nameof(ServerRowViewModel.ModsLabel), raised);
        Assert.Contains(nameof(ServerRowViewModel.PingLabel), raised);

        raised.Clear();
        row.ApplyServer(row.Server with { });
        Assert.Empty(raised);
    }

    [AvaloniaFact]
    public void ServersView_LoadsWithSearchBoxAndJoinButton()
    {
        using var viewModel = new ServersViewModel(initialize: false);
        var window = new Window { Content = new ServersView { DataContext = viewModel } };
        window.Show();

        // The details column is hidden until a server is selected, so its template may not be
        // applied yet: the logical tree holds the controls either way.
        var controls = window.GetLogicalDescendants().ToList();

        Assert.Contains(controls.OfType<TextBox>(), box => box.Classes.Contains("search"));
        Assert.Contains(controls.OfType<Button>(), button => button.Classes.Contains("join"));
        window.Close();
    }
}
