/*
 * Draws the dock card from a DockViewModel as text and outlined boxes: a status line, one box per
 * block with a row per bay, then note lines. The DataContextChanged handler moves the
 * PropertyChanged subscription from the old view model to the new one, and any property change
 * re-measures and redraws. MeasureOverride and OnRender both size from Blocks and Notes, so the
 * measured height matches what is drawn: the status line, the tallest block's rows plus a gap,
 * then one line per note.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ValdeRio.Engine.HydraDrive.Dock;
using ValdeRio.UI.ViewModels;

namespace ValdeRio.UI.Views;

/// <summary>
/// The dock card's picture of the HydraDrive Dock: its status line, then a box for each block
/// (the base and its extenders) listing its bays and the drive in each, then the last change.
/// Its DataContext is the card's <see cref="DockViewModel"/>.
/// </summary>
public sealed class DockLayoutControl : FrameworkElement
{
    /// <summary>
    /// Height of every text row; measure and render both step by it, so changing it moves both
    /// together.
    /// </summary>
    private const double LineHeight = 17;
    /// <summary>
    /// Space between boxes side by side and below the box row; half of it also offsets each box
    /// under the status line.
    /// </summary>
    private const double Gap = 8;
    private static readonly Typeface Face = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Kept so its handler can be removed on a DataContext change; otherwise the old view model
    /// would keep redrawing this control.
    /// </summary>
    private DockViewModel? _viewModel;

    public DockLayoutControl()
    {
        DataContextChanged += (_, e) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelChanged;
            }
            // A DataContext of any other type leaves this null, and the control then measures to
            // zero and draws nothing.
            _viewModel = e.NewValue as DockViewModel;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelChanged;
            }
            // Measure too, not just render: the height depends on how many blocks and notes the
            // new view model has.
            InvalidateMeasure();
            InvalidateVisual();
        };
    }

    /// <summary>
    /// Reacts to every property name, since the status, blocks and notes come from several
    /// properties.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>The blocks shown: none while no dock is connected.</summary>
    private IReadOnlyList<DockBlock> Blocks =>
        _viewModel is { IsConnected: true } dock ? dock.Topology.Blocks.ToList() : Array.Empty<DockBlock>();

    /// <summary>The text lines under the blocks.</summary>
    private IEnumerable<string> Notes()
    {
        if (_viewModel is not { } dock)
        {
            yield break;
        }
        if (dock.ShowFastRestoreBadge)
        {
            yield return "Fast restore: the dock is connected over USB.";
        }
        if (dock.HasLastChange)
        {
            yield return dock.LastChangeText;
        }
        // Only a non-empty failure text adds a line; null or "" adds none.
        if (dock.FailureDetail is { Length: > 0 } failure)
        {
            yield return failure;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_viewModel is null)
        {
            return new Size(0, 0);
        }
        var blocks = Blocks;
        // One title row plus one per bay of the block with the most bays: blocks of 2 and 4 bays
        // give 5 rows.
        var bays = blocks.Count == 0 ? 0 : blocks.Max(block => block.Bays.Count) + 1;
        // Example: one base with 2 bays and one note gives 17 + (3 × 17 + 8) + 17 = 93.
        var height = LineHeight + (bays > 0 ? bays * LineHeight + Gap : 0) + Notes().Count() * LineHeight;
        // Takes all offered width, but reports 0 when the width is unbounded, since a desired size
        // cannot be infinite.
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_viewModel is not { } dock)
        {
            return;
        }
        // Theme brushes are looked up on each render, with fixed colours when a resource is
        // missing.
        var text = TryFindResource("TextBrush") as Brush ?? Brushes.Black;
        var muted = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;
        var line = new Pen(TryFindResource("TankLineStrongBrush") as Brush ?? Brushes.Gray, 1);
        var width = RenderSize.Width;

        Draw(dc, "HydraDrive Dock  ·  " + dock.StatusText, text, 0, 0, width);
        var y = LineHeight;

        var blocks = Blocks;
        if (blocks.Count > 0)
        {
            // Equal shares after the gaps: 400 wide with 2 blocks gives (400 − 8) / 2 = 196 each,
            // the second starting at x = 204.
            var boxWidth = (width - Gap * (blocks.Count - 1)) / blocks.Count;
            var boxHeight = (blocks.Max(block => block.Bays.Count) + 1) * LineHeight;
            for (var index = 0; index < blocks.Count; index++)
            {
                var block = blocks[index];
                var x = index * (boxWidth + Gap);
                // Max keeps the width from going negative when the gaps leave no room, as a Rect
                // cannot have a negative size.
                dc.DrawRectangle(null, line, new Rect(x, y + Gap / 2, Math.Max(boxWidth, 0), boxHeight));
                Draw(dc, block.Kind == DockBlockKind.Base ? "Base" : $"Extender on the {DockText.Face(block.Face)}",
                    text, x + 4, y + Gap / 2, boxWidth - 8);
                var bays = block.Bays;
                for (var bay = 0; bay < bays.Count; bay++)
                {
                    // An empty bay holds null; bays are numbered from 1 on screen.
                    Draw(dc, bays[bay] is { } drive
                            ? $"Bay {bay + 1}: {drive.Model}, {DockText.Health(drive.Health)}"
                            : $"Bay {bay + 1}: empty",
                        muted, x + 4, y + Gap / 2 + (bay + 1) * LineHeight, boxWidth - 8);
                }
            }
            // Notes begin Gap / 2 below the box bottom.
            y += boxHeight + Gap;
        }

        foreach (var note in Notes())
        {
            Draw(dc, note, muted, 0, y, width);
            y += LineHeight;
        }
    }

    private void Draw(DrawingContext dc, string text, Brush brush, double x, double y, double maxWidth)
    {
        // Below 8 units nothing useful fits, so the line is skipped rather than drawn as a bare
        // ellipsis.
        if (maxWidth < 8)
        {
            return;
        }
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 12, brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        }, new Point(x, y));
    }
}
