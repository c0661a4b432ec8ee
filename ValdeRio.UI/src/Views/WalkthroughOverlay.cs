/*
 * Shows a dimmed full-window overlay that walks the user through a list of steps and reports
 * whether the tour was finished or dismissed. Start stores the steps, shows the overlay, renders
 * step 0 and takes keyboard focus. The buttons and the arrow, Enter, Space and Escape keys then go
 * through Move or Finish. Render is re-run on every step change, on SizeChanged and on Refresh.
 * Each run resolves the target, cuts an even-odd hole in the dim path and repositions the card
 * through its margin. Finish hides the overlay, drops the steps and raises Finished with true only
 * when Next was pressed on the last step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ShapesPath = System.Windows.Shapes.Path;

namespace ValdeRio.UI.Views;

/// <summary>
/// One guided-tour stop: a title, a body line, and where to highlight. <paramref name="Target"/>
/// is resolved when the step renders, because targets can be lazy controls or only laid out
/// after a refresh; returning <c>null</c>, an empty rect, or throwing
/// <see cref="InvalidOperationException"/> degrades to a centered card with no spotlight.
/// </summary>
public sealed record WalkthroughStep(string Title, string Body, Func<Rect?> Target);

/// <summary>
/// Full-window guided-tour overlay: a dimmed layer with a spotlight cut around the current
/// step's target and a card with the step text, placed below the target, above it, or inside
/// its top-right corner when neither fits.
/// </summary>
public sealed class WalkthroughOverlay : Grid
{
    /// <summary>
    /// Distances in device-independent pixels: the spotlight grows by SpotlightPadding on every
    /// side, and the card keeps CardGap from the target and EdgeMargin from the overlay edges.
    /// </summary>
    private const double SpotlightPadding = 8;
    private const double CardWidth = 380;
    private const double CardGap = 16;
    private const double EdgeMargin = 16;

    /// <summary>
    /// With Stretch.None and top-left alignment, the geometry's coordinates map one to one onto the
    /// overlay's own coordinates, so target rects can be used unchanged.
    /// </summary>
    private readonly ShapesPath _dim = new()
    {
        Fill = new SolidColorBrush(Color.FromArgb(184, 8, 11, 10)),
        Stretch = Stretch.None,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly Border _card;
    private readonly TextBlock _counter;
    private readonly TextBlock _title;
    private readonly TextBlock _body;
    private readonly Button _back;
    private readonly Button _next;
    private IReadOnlyList<WalkthroughStep> _steps = Array.Empty<WalkthroughStep>();
    private string _finishLabel = "Done";
    /// <summary>
    /// Index into _steps; only meaningful while _steps is non-empty, which Render checks before
    /// indexing.
    /// </summary>
    private int _index;

    public WalkthroughOverlay()
    {
        // Focusability lets the Focus() call in Start succeed, so PreviewKeyDown receives the
        // navigation keys.
        Focusable = true;
        Visibility = Visibility.Collapsed;

        _counter = new TextBlock
        {
            Foreground = Find<Brush>("MutedBrush"),
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _title = new TextBlock
        {
            Foreground = Find<Brush>("TextBrush"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        _body = new TextBlock
        {
            Foreground = Find<Brush>("MutedBrush"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var skip = new Button
        {
            Content = "Skip tour",
            Style = Find<Style>("SmallButton"),
            Height = 32,
            MinWidth = 84,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Skipping reports false to Finished, the same as Escape.
        skip.Click += (_, _) => Finish(false);

        _back = new Button
        {
            Content = "Back",
            Style = Find<Style>("SmallButton"),
            Height = 32,
            MinWidth = 70,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _back.Click += (_, _) => Move(-1);

        _next = new Button
        {
            Content = "Next",
            Style = Find<Style>("PrimaryButton"),
            Height = 32,
            MinWidth = 90,
            FontSize = 13,
            Padding = new Thickness(16, 4, 16, 4)
        };
        _next.Click += (_, _) => Move(1);

        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        nav.Children.Add(_back);
        nav.Children.Add(_next);
        // nav is docked right and added before skip, so skip takes the remaining space on the
        // left.
        DockPanel.SetDock(nav, Dock.Right);
        var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        actions.Children.Add(nav);
        actions.Children.Add(skip);

        var stack = new StackPanel();
        stack.Children.Add(_counter);
        stack.Children.Add(_title);
        stack.Children.Add(_body);
        stack.Children.Add(actions);

        _card = new Border
        {
            Width = CardWidth,
            Background = Find<Brush>("PanelBrush"),
            BorderBrush = Find<Brush>("TankLineStrongBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(20, 16, 20, 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6 }
        };

        Children.Add(_dim);
        Children.Add(_card);
        // A resize invalidates both the full-window dim rect and the card placement, so the step
        // is rebuilt.
        SizeChanged += (_, _) => Render();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public bool IsActive => Visibility == Visibility.Visible;
    public event EventHandler<bool>? Finished;

    public void Start(IReadOnlyList<WalkthroughStep> steps, string finishLabel = "Done")
    {
        // An empty list leaves the overlay hidden and raises no Finished event.
        if (steps.Count == 0)
        {
            return;
        }

        _steps = steps;
        _finishLabel = finishLabel;
        _index = 0;
        Visibility = Visibility.Visible;
        // If the overlay has not been laid out yet, Render returns early and the SizeChanged
        // handler draws the step later.
        Render();
        Focus();
    }

    /// <summary>Re-measure the active step — call after the host changed the layout underneath.</summary>
    public void Refresh()
    {
        if (IsActive)
        {
            Render();
        }
    }

    private void Move(int delta)
    {
        var next = _index + delta;
        // Advancing past the last step ends the tour as completed rather than indexing out of
        // range.
        if (next >= _steps.Count)
        {
            Finish(true);
            return;
        }

        // Back is hidden on step 0, but the Left key still calls Move(-1); the clamp keeps the
        // index at 0.
        _index = Math.Max(0, next);
        Render();
    }

    private void Finish(bool completed)
    {
        Visibility = Visibility.Collapsed;
        // Clearing the steps makes any later Render return at its guard until Start is called
        // again.
        _steps = Array.Empty<WalkthroughStep>();
        Finished?.Invoke(this, completed);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Finish(false);
                e.Handled = true;
                break;
            case Key.Enter:
            case Key.Right:
            case Key.Space:
                Move(1);
                e.Handled = true;
                break;
            case Key.Left:
                Move(-1);
                e.Handled = true;
                break;
        }
    }

    private void Render()
    {
        // Before layout ActualWidth and ActualHeight are 0, so nothing is drawn and the previous
        // content stays.
        if (!IsActive || _steps.Count == 0 || ActualWidth < 10 || ActualHeight < 10)
        {
            return;
        }

        var step = _steps[_index];
        var width = ActualWidth;
        var height = ActualHeight;
        var last = _index == _steps.Count - 1;

        _counter.Text = $"{_index + 1} OF {_steps.Count}";
        _title.Text = step.Title;
        _body.Text = step.Body;
        _next.Content = last ? _finishLabel : "Next";
        _back.Visibility = _index == 0 ? Visibility.Collapsed : Visibility.Visible;

        Rect? target = null;
        try
        {
            // Only InvalidOperationException is absorbed here and treated as no target; any other
            // exception from the delegate propagates out of Render.
            target = step.Target();
        }
        catch (InvalidOperationException)
        {
        }

        // EvenOdd makes the area covered by both rectangles unfilled, so the padded target becomes
        // a clear hole in the dim layer.
        var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
        geometry.Children.Add(new RectangleGeometry(new Rect(0, 0, width, height)));
        if (target is { Width: > 0, Height: > 0 } spot)
        {
            // Example: a target at (100, 50) sized 200×40 becomes (92, 42) sized 216×56. Only the
            // origin is clamped to 0, and the size is capped at the overlay size.
            var padded = new Rect(
                Math.Max(0, spot.X - SpotlightPadding),
                Math.Max(0, spot.Y - SpotlightPadding),
                Math.Min(width, spot.Width + SpotlightPadding * 2),
                Math.Min(height, spot.Height + SpotlightPadding * 2));
            geometry.Children.Add(new RectangleGeometry(padded, 6, 6));
            target = padded;
        }
        else
        {
            target = null;
        }

        // Freezing makes the geometry unmodifiable before it is assigned to the path.
        geometry.Freeze();
        _dim.Data = geometry;

        // The margin is reset so DesiredSize reflects the card alone when its height is measured
        // at the fixed width.
        _card.Margin = new Thickness(0);
        _card.Measure(new Size(CardWidth, double.PositiveInfinity));
        var cardHeight = _card.DesiredSize.Height;

        double left;
        double top;
        if (target is { } rect)
        {
            // The card lines up with the target's left edge. Math.Max keeps the clamp's upper
            // bound at least EdgeMargin, because Math.Clamp throws when min exceeds max, as it
            // would in a window narrower than the card plus margins.
            left = Math.Clamp(rect.X, EdgeMargin, Math.Max(EdgeMargin, width - CardWidth - EdgeMargin));
            // Example: height 800, target 500–600, card 200 tall. Below needs 600+16+200+16 = 832
            // > 800, so the check falls through. Above gives 500−16−200 = 284 ≥ 16, so top is 284.
            if (rect.Bottom + CardGap + cardHeight + EdgeMargin <= height)
            {
                top = rect.Bottom + CardGap;
            }
            else if (rect.Top - CardGap - cardHeight >= EdgeMargin)
            {
                top = rect.Top - CardGap - cardHeight;
            }
            else
            {
                // When neither side fits, the card sits inside the target's top-right corner,
                // inset by EdgeMargin and kept on screen.
                left = Math.Clamp(rect.Right - CardWidth - EdgeMargin, EdgeMargin, Math.Max(EdgeMargin, width - CardWidth - EdgeMargin));
                top = Math.Clamp(rect.Top + EdgeMargin, EdgeMargin, Math.Max(EdgeMargin, height - cardHeight - EdgeMargin));
            }
        }
        else
        {
            // Without a target the card is centered, but never closer than EdgeMargin to the
            // top-left edge.
            left = Math.Max(EdgeMargin, (width - CardWidth) / 2);
            top = Math.Max(EdgeMargin, (height - cardHeight) / 2);
        }

        _card.Margin = new Thickness(left, top, 0, 0);
    }

    /// <summary>
    /// A missing resource key makes FindResource throw, so every key used in the constructor must
    /// exist in the application resources.
    /// </summary>
    private static T Find<T>(string key) where T : class =>
        (T)Application.Current.FindResource(key);
}
