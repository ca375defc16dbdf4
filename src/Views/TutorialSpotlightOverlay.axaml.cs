/*
 * Dims the window except for a padded cutout around the control that the current tutorial step
 * points at, and places a coach card next to that cutout. The overlay follows a ShellViewModel
 * taken from its DataContext. Changes to the tutorial flag, step or page post a refresh to the UI
 * dispatcher, and every layout pass also refreshes while the tutorial is open. Each refresh
 * searches the top-level visual tree for the step's target and maps its position into overlay
 * coordinates. It then sizes four dim strips and a frame around the target and moves the card.
 * When no target can be placed, the strips are hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Launcher.Desktop.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Launcher.Desktop.Views;

public partial class TutorialSpotlightOverlay : UserControl
{
    private const double SpotlightPadding = 8;
    private const double EdgePadding = 18;
    private const double CardGap = 16;
    /// <summary>
    /// Used for placement while the card has not been measured yet and its bounds are still zero.
    /// </summary>
    private const double CardFallbackWidth = 380;
    private const double CardFallbackHeight = 280;
    private ShellViewModel? _shell;

    public TutorialSpotlightOverlay()
    {
        InitializeComponent();

        // Both handlers attach, because the DataContext can be set before or after the control is
        // loaded.
        DataContextChanged += (_, _) => AttachShell(DataContext as ShellViewModel);
        Loaded += (_, _) =>
        {
            AttachShell(DataContext as ShellViewModel);
            QueueUpdate();
        };
        // Detaching on unload removes the handler from the shell, so the shell no longer holds a
        // reference to this overlay.
        Unloaded += (_, _) => AttachShell(null);
        // This runs synchronously rather than queued, so the cutout follows the target when it
        // moves or resizes.
        LayoutUpdated += (_, _) =>
        {
            if (_shell?.IsTutorialOpen == true)
                UpdateSpotlight();
        };
    }

    private void AttachShell(ShellViewModel? shell)
    {
        // DataContextChanged and Loaded often report the same shell, and this guard stops the
        // handler from being subscribed twice.
        if (ReferenceEquals(_shell, shell))
            return;

        if (_shell is not null)
            _shell.PropertyChanged -= OnShellPropertyChanged;

        _shell = shell;

        if (_shell is not null)
            _shell.PropertyChanged += OnShellPropertyChanged;

        QueueUpdate();
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsTutorialOpen)
            or nameof(ShellViewModel.TutorialProgress)
            or nameof(ShellViewModel.CurrentPage))
        {
            QueueUpdate();
        }
    }

    private void QueueUpdate()
    {
        // Posting moves the refresh out of the property-change notification, so the visual tree it
        // searches can reflect the new page first.
        Dispatcher.UIThread.Post(UpdateSpotlight);
    }

    private void UpdateSpotlight()
    {
        if (_shell?.IsTutorialOpen != true || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            SetSpotlightVisible(false);
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            SetSpotlightVisible(false);
            return;
        }

        // TutorialProgress is read as a 1-based step number, and any value outside 1 to 6 yields
        // no target.
        var target = ResolveTarget(topLevel, _shell.TutorialProgress);
        if (target is null || target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
        {
            SetSpotlightVisible(false);
            // The card is still placed without a target, in the bottom-right corner.
            PositionCoachCard(topLevel, null);
            return;
        }

        var origin = target.TranslatePoint(new Point(0, 0), this);
        if (origin is null)
        {
            SetSpotlightVisible(false);
            PositionCoachCard(topLevel, null);
            return;
        }

        var windowWidth = Bounds.Width;
        var windowHeight = Bounds.Height;
        // Example: a 100×30 target at (4, 50) in an 800×600 overlay gives left 0 (-4 clamped), top
        // 42, right 112 and bottom 88. Clamping right and bottom against left and top keeps the
        // width and height from going negative.
        var left = Math.Clamp(origin.Value.X - SpotlightPadding, 0, windowWidth);
        var top = Math.Clamp(origin.Value.Y - SpotlightPadding, 0, windowHeight);
        var right = Math.Clamp(origin.Value.X + target.Bounds.Width + SpotlightPadding, left, windowWidth);
        var bottom = Math.Clamp(origin.Value.Y + target.Bounds.Height + SpotlightPadding, top, windowHeight);
        var spotlight = new Rect(left, top, right - left, bottom - top);

        // The top and bottom strips span the full width, while the side strips cover only the
        // spotlight's height, so the four tile the area around the cutout without overlapping.
        SetRect(DimTop, 0, 0, windowWidth, spotlight.Top);
        SetRect(DimLeft, 0, spotlight.Top, spotlight.Left, spotlight.Height);
        SetRect(DimRight, spotlight.Right, spotlight.Top, windowWidth - spotlight.Right, spotlight.Height);
        SetRect(DimBottom, 0, spotlight.Bottom, windowWidth, windowHeight - spotlight.Bottom);
        SetRect(SpotlightFrame, spotlight.X, spotlight.Y, spotlight.Width, spotlight.Height);

        SetSpotlightVisible(true);
        PositionCoachCard(topLevel, spotlight);
    }

    private static Control? ResolveTarget(TopLevel topLevel, int step)
    {
        // The list is materialized once, so each step's query can enumerate it again without
        // walking the tree again.
        var descendants = topLevel.GetVisualDescendants()
            .OfType<Control>()
            .Where(control => control.IsVisible)
            .ToArray();

        return step switch
        {
            1 => FindButtonParent(descendants, "Find servers"),
            2 => descendants.OfType<TextBox>().FirstOrDefault(textBox => textBox.Classes.Contains("search")),
            3 => FindButtonParent(descendants, "All servers")
                ?? descendants.OfType<ComboBox>().FirstOrDefault(),
            4 => FindButtonParent(descendants, "Join")
                ?? descendants.OfType<Button>().FirstOrDefault(button => button.Classes.Contains("join")),
            5 => FindButtonParent(descendants, "Show selected server mods"),
            6 => descendants.OfType<TextBox>().FirstOrDefault(textBox => textBox.PlaceholderText == "Required before joining a server"),
            _ => null
        };
    }

    /// <summary>
    /// Only buttons whose Content is a plain string can match, compared exactly and
    /// case-sensitively. If the button's direct visual parent is a StackPanel, that whole row is
    /// highlighted instead of the button alone.
    /// </summary>
    private static Control? FindButtonParent(IEnumerable<Control> controls, string content)
    {
        var button = controls
            .OfType<Button>()
            .FirstOrDefault(candidate => string.Equals(candidate.Content as string, content, StringComparison.Ordinal));

        return button?.GetVisualParent<StackPanel>() is Control panel
            ? panel
            : button;
    }

    private void PositionCoachCard(TopLevel topLevel, Rect? spotlight)
    {
        var coachCard = topLevel.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border => border.Name == "TutorialCoachCard");
        if (coachCard is null)
            return;

        var windowWidth = Bounds.Width;
        var windowHeight = Bounds.Height;
        var cardWidth = coachCard.Bounds.Width > 0 ? coachCard.Bounds.Width : CardFallbackWidth;
        var cardHeight = coachCard.Bounds.Height > 0 ? coachCard.Bounds.Height : CardFallbackHeight;
        double left;
        double top;

        // The card tries the left side first, then the right, then below the spotlight, and
        // finally the top edge. Example: with a 1200-wide window, a 380-wide card and a spotlight
        // spanning 100–300, the left test gives -296 < 18, so the card goes right at x = 316.
        if (spotlight is { } rect)
        {
            if (rect.Left - CardGap - cardWidth >= EdgePadding)
            {
                left = rect.Left - CardGap - cardWidth;
                top = ClampCardY(rect.Top, cardHeight, windowHeight);
            }
            else if (rect.Right + CardGap + cardWidth <= windowWidth - EdgePadding)
            {
                left = rect.Right + CardGap;
                top = ClampCardY(rect.Top, cardHeight, windowHeight);
            }
            else
            {
                left = ClampCardX(rect.Left, cardWidth, windowWidth);
                top = rect.Bottom + CardGap + cardHeight <= windowHeight - EdgePadding
                    ? rect.Bottom + CardGap
                    : EdgePadding;
            }
        }
        else
        {
            left = windowWidth - cardWidth - EdgePadding;
            top = windowHeight - cardHeight - EdgePadding;
        }

        // Math.Max keeps the upper bound at or above the lower one when the card is larger than
        // the window, which Math.Clamp requires.
        left = Math.Clamp(left, EdgePadding, Math.Max(EdgePadding, windowWidth - cardWidth - EdgePadding));
        top = Math.Clamp(top, EdgePadding, Math.Max(EdgePadding, windowHeight - cardHeight - EdgePadding));
        coachCard.Margin = new Thickness(left, top, 0, 0);
    }

    private static double ClampCardX(double preferred, double cardWidth, double windowWidth)
        => Math.Clamp(preferred, EdgePadding, Math.Max(EdgePadding, windowWidth - cardWidth - EdgePadding));

    private static double ClampCardY(double preferred, double cardHeight, double windowHeight)
        => Math.Clamp(preferred, EdgePadding, Math.Max(EdgePadding, windowHeight - cardHeight - EdgePadding));

    /// <summary>
    /// Sizes are floored at zero. For example, a spotlight that touches the right edge gives
    /// DimRight a width of 0.
    /// </summary>
    private static void SetRect(Control control, double x, double y, double width, double height)
    {
        Canvas.SetLeft(control, x);
        Canvas.SetTop(control, y);
        control.Width = Math.Max(0, width);
        control.Height = Math.Max(0, height);
    }

    private void SetSpotlightVisible(bool visible)
    {
        DimTop.IsVisible = visible;
        DimLeft.IsVisible = visible;
        DimRight.IsVisible = visible;
        DimBottom.IsVisible = visible;
        SpotlightFrame.IsVisible = visible;
    }
}
