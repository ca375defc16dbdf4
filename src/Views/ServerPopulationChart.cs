using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Launcher.Core.Models;

namespace Launcher.Desktop.Views;

/// <summary>
/// A small line chart of player counts: four evenly spaced horizontal grid lines (top to bottom)
/// in <see cref="GridStroke"/>, and the points as one polyline in <see cref="Stroke"/>. Time runs
/// left to right from the first to the last point; players run from 0 at the bottom to the
/// highest count or <see cref="Capacity"/>, whichever is larger (at least 1), at the top. A single
/// point draws a flat line across; no points draw the grid only. Setting any of the properties
/// redraws the chart.
/// </summary>
public sealed class ServerPopulationChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<ServerHistoryPoint>?> PointsProperty =
        AvaloniaProperty.Register<ServerPopulationChart, IReadOnlyList<ServerHistoryPoint>?>(nameof(Points));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<ServerPopulationChart, IBrush?>(nameof(Stroke));

    public static readonly StyledProperty<IBrush?> GridStrokeProperty =
        AvaloniaProperty.Register<ServerPopulationChart, IBrush?>(nameof(GridStroke));

    public static readonly StyledProperty<int> CapacityProperty =
        AvaloniaProperty.Register<ServerPopulationChart, int>(nameof(Capacity));

    private const int GridLineCount = 4;

    static ServerPopulationChart()
    {
        AffectsRender<ServerPopulationChart>(PointsProperty, StrokeProperty, GridStrokeProperty, CapacityProperty);
    }

    public IReadOnlyList<ServerHistoryPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public IBrush? GridStroke
    {
        get => GetValue(GridStrokeProperty);
        set => SetValue(GridStrokeProperty, value);
    }

    /// <summary>The server's player slots, the lowest top of the scale; 0 (the default) scales to the points alone.</summary>
    public int Capacity
    {
        get => GetValue(CapacityProperty);
        set => SetValue(CapacityProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        if (GridStroke is { } gridBrush)
        {
            var gridPen = new Pen(gridBrush, 1);
            for (var i = 0; i < GridLineCount; i++)
            {
                var y = height * i / (GridLineCount - 1);
                context.DrawLine(gridPen, new Point(0, y), new Point(width, y));
            }
        }

        var points = Points;
        if (points is not { Count: > 0 } || Stroke is not { } stroke)
        {
            return;
        }

        var first = points[0].At;
        var spanTicks = (double)(points[^1].At - first).Ticks;
        var maxPlayers = Math.Max(1, Math.Max(Capacity, points.Max(point => point.Players)));
        double ScaleY(int players) => height - height * players / maxPlayers;

        List<Point> line = points.Count == 1 || spanTicks <= 0
            ? [new Point(0, ScaleY(points[^1].Players)), new Point(width, ScaleY(points[^1].Players))]
            : points.Select(point => new Point(width * (point.At - first).Ticks / spanTicks, ScaleY(point.Players))).ToList();
        context.DrawGeometry(null, new Pen(stroke, 2), new PolylineGeometry(line, false));
    }
}
