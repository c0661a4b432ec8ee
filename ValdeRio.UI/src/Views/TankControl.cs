using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValdeRio.UI.ViewModels;

namespace ValdeRio.UI.Views;

/// <summary>
/// Draws <see cref="MainViewModel.Tank"/>: the home drive wide at the top, a column below for
/// each other drive in the order the snapshot lists them (the capacity report's, fastest first),
/// and a block per game sized by the gigabytes it takes, amber when played recently and blue when
/// not. A click selects a block; dragging it onto a drive pins it there, onto the home drive
/// brings it home. Its DataContext is the main window's <see cref="MainViewModel"/>.
/// </summary>
public sealed class TankControl : FrameworkElement
{
    private const double Pad = 8;
    private const double Gap = 10;
    private const double LabelHeight = 34;
    private const double MinimumBlock = 2;

    private static readonly Brush HotBrush = Frozen(Color.FromRgb(0xE3, 0x9B, 0x2D));
    private static readonly Brush ColdBrush = Frozen(Color.FromRgb(0x3C, 0x7E, 0xD6));
    private static readonly Brush UsedBrush = Frozen(Color.FromArgb(0x70, 0x80, 0x80, 0x80));
    private static readonly Brush LeftoverBrush = Frozen(Color.FromRgb(0x8C, 0x5B, 0x4B));
    private static readonly Brush ReserveBrush = Frozen(Color.FromArgb(0x30, 0x80, 0x80, 0x80));
    private static readonly Typeface Face = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private readonly List<(Rect Rect, TankGame Game)> _blocks = new();
    private readonly List<(Rect Rect, TankZone Zone)> _zones = new();

    // The block under the pointer since the button went down, and whether it has moved far
    // enough to count as a drag rather than a click.
    private TankGame? _pressed;
    private Point _pressedAt;
    private bool _dragging;
    private TankZone? _dropZone;
    private MainViewModel? _viewModel;

    public TankControl()
    {
        DataContextChanged += (_, e) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelChanged;
            }
            _viewModel = e.NewValue as MainViewModel;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelChanged;
            }
            InvalidateVisual();
        };
    }

    /// <summary>A block dropped on a drive; the key is null when it was dropped on the home drive.</summary>
    public event EventHandler<TankDropEventArgs>? BlockDropped;

    /// <summary>Raised after each layout, once it is on screen, so the tour can re-aim its spotlight.</summary>
    public event EventHandler? Relaid;

    /// <summary>True once a drive has been laid out at a usable size.</summary>
    public bool HasLayout { get; private set; }

    /// <summary>The home drive, in this control's coordinates.</summary>
    public Rect? HomeRect { get; private set; }

    /// <summary>The columns of the other drives together.</summary>
    public Rect? HeadsRect { get; private set; }

    /// <summary>The biggest game's block.</summary>
    public Rect? LargestBlockRect { get; private set; }

    /// <summary>A size for a person, from gigabytes: "850 MB", "12.3 GB", "162 GB", "1.8 TB".</summary>
    public static string Format(double gigabytes) =>
        gigabytes >= 1024
            ? (gigabytes / 1024).ToString("0.#", CultureInfo.CurrentCulture) + " TB"
            : gigabytes >= 1
                ? gigabytes.ToString(gigabytes >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture) + " GB"
                : (gigabytes * 1024).ToString("0", CultureInfo.CurrentCulture) + " MB";

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Tank) or nameof(MainViewModel.SelectedTankPath))
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var tank = _viewModel?.Tank ?? TankSnapshot.Empty;
        Lay(tank);

        // A transparent ground makes the empty parts answer the mouse too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var line = new Pen(Find("TankLineStrongBrush", Brushes.Gray), 1);
        var text = Find("TextBrush", Brushes.Black);
        var muted = Find("MutedBrush", Brushes.Gray);

        foreach (var (rect, zone) in _zones)
        {
            dc.DrawRectangle(null, ReferenceEquals(zone, _dropZone) ? new Pen(text, 2) : line, rect);
            var title = zone.IsHome ? $"{zone.Key}  home" : $"{zone.Key}  {zone.KindLabel}";
            if (zone.HomeFor.Length > 0)
            {
                title += $"  ·  {zone.HomeFor} installs here";
            }
            Draw(dc, title, text, new Point(rect.X + 4, rect.Y + 2), rect.Width - 8);
            Draw(dc, $"{Format(zone.FreeGB)} free of {Format(zone.TotalGB)}" + (zone.IsIncluded ? string.Empty : "  ·  not included"),
                muted, new Point(rect.X + 4, rect.Y + 17), rect.Width - 8);

            // What else fills the drive: the home drive's sits right of its games, a column's at
            // its foot with leftover copies above it, and a column's reserve at its top.
            var bar = Bar(rect);
            if (zone.IsHome)
            {
                var used = zone.OtherGB / Math.Max(zone.TotalGB, 1) * bar.Width;
                var gamesRight = _blocks.Where(block => block.Game.Where is null).Select(block => block.Rect.Right).DefaultIfEmpty(bar.Left).Max();
                dc.DrawRectangle(UsedBrush, null, Within(new Rect(gamesRight, bar.Top, used, bar.Height), bar));
            }
            else
            {
                var used = zone.OtherGB / Math.Max(zone.TotalGB, 1) * bar.Height;
                var leftover = zone.OrphanGB / Math.Max(zone.TotalGB, 1) * bar.Height;
                var reserve = zone.KeepGB / Math.Max(zone.TotalGB, 1) * bar.Height;
                dc.DrawRectangle(UsedBrush, null, Within(new Rect(bar.Left, bar.Bottom - used, bar.Width, used), bar));
                dc.DrawRectangle(LeftoverBrush, null, Within(new Rect(bar.Left, bar.Bottom - used - leftover, bar.Width, leftover), bar));
                dc.DrawRectangle(ReserveBrush, null, Within(new Rect(bar.Left, bar.Top, bar.Width, reserve), bar));
            }
        }

        var selected = _viewModel?.SelectedTankPath;
        foreach (var (rect, game) in _blocks)
        {
            var isSelected = string.Equals(game.VirtualPath, selected, StringComparison.OrdinalIgnoreCase);
            dc.DrawRectangle(game.IsHot ? HotBrush : ColdBrush, isSelected ? new Pen(text, 2) : new Pen(line.Brush, 0.5), rect);
            if (rect.Height >= 14 && rect.Width >= 30)
            {
                Draw(dc, game.Name, Brushes.Black, new Point(rect.X + 3, rect.Y + 1), rect.Width - 6);
            }
        }

        // After this render has reached the screen, so the tour measures what is shown.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Relaid?.Invoke(this, EventArgs.Empty)));
    }

    /// <summary>Places the drives and the games on them for the current size.</summary>
    private void Lay(TankSnapshot tank)
    {
        _blocks.Clear();
        _zones.Clear();
        HomeRect = HeadsRect = LargestBlockRect = null;
        var width = RenderSize.Width - 2 * Pad;
        var height = RenderSize.Height - 2 * Pad;
        if (width < 40 || height < 2 * LabelHeight)
        {
            HasLayout = false;
            return;
        }

        var top = Pad;
        if (tank.Home is { } home)
        {
            var rect = new Rect(Pad, Pad, width, tank.Heads.Count > 0 ? Math.Max(2 * LabelHeight, height * 0.3) : height);
            _zones.Add((rect, home));
            HomeRect = rect;
            var bar = Bar(rect);
            var x = bar.Left;
            foreach (var game in tank.Games.Where(game => game.Where is null))
            {
                var size = game.OnDiskGB / Math.Max(home.TotalGB, 1) * bar.Width;
                _blocks.Add((Within(new Rect(x, bar.Top, Math.Max(size, MinimumBlock), bar.Height), bar), game));
                x += size;
            }
            top = rect.Bottom + Gap;
        }

        var count = tank.Heads.Count;
        if (count > 0 && RenderSize.Height - Pad - top >= 2 * LabelHeight)
        {
            var columnWidth = (width - Gap * (count - 1)) / count;
            for (var index = 0; index < count; index++)
            {
                var head = tank.Heads[index];
                var rect = new Rect(Pad + index * (columnWidth + Gap), top, Math.Max(columnWidth, 1), RenderSize.Height - Pad - top);
                _zones.Add((rect, head));
                HeadsRect = HeadsRect is { } heads ? Rect.Union(heads, rect) : rect;

                // Games stand on the drive's other files and leftover copies, growing upwards.
                var bar = Bar(rect);
                var y = bar.Bottom - (head.OtherGB + head.OrphanGB) / Math.Max(head.TotalGB, 1) * bar.Height;
                foreach (var game in tank.Games.Where(game => string.Equals(game.Where, head.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    var size = game.OnDiskGB / Math.Max(head.TotalGB, 1) * bar.Height;
                    y -= size;
                    _blocks.Add((Within(new Rect(bar.Left, y, bar.Width, Math.Max(size, MinimumBlock)), bar), game));
                }
            }
        }

        HasLayout = _zones.Count > 0;
        LargestBlockRect = _blocks.Count > 0 ? _blocks.MaxBy(block => block.Game.OnDiskGB).Rect : null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var at = e.GetPosition(this);
        _pressed = _blocks.LastOrDefault(block => block.Rect.Contains(at)).Game;
        if (_pressed is null)
        {
            return;
        }
        _pressedAt = at;
        _dragging = false;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_pressed is null)
        {
            return;
        }
        var at = e.GetPosition(this);
        _dragging |= Math.Abs(at.X - _pressedAt.X) >= SystemParameters.MinimumHorizontalDragDistance
                     || Math.Abs(at.Y - _pressedAt.Y) >= SystemParameters.MinimumVerticalDragDistance;
        var zone = _dragging ? _zones.FirstOrDefault(candidate => candidate.Rect.Contains(at)).Zone : null;
        if (!ReferenceEquals(zone, _dropZone))
        {
            _dropZone = zone;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var game = _pressed;
        var dragged = _dragging;
        var zone = _dropZone;
        // Releasing the mouse clears the press through OnLostMouseCapture.
        ReleaseMouseCapture();
        if (game is null)
        {
            return;
        }
        e.Handled = true;

        if (!dragged)
        {
            if (_viewModel is not null)
            {
                _viewModel.SelectedTankPath = game.VirtualPath;
            }
            return;
        }

        // A block let go on the drive it already stands on was not moved.
        var target = zone is null || zone.IsHome ? null : zone.Key;
        if (zone is null || string.Equals(target, game.Where, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        BlockDropped?.Invoke(this, new TankDropEventArgs(game, target!));
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        _pressed = null;
        _dragging = false;
        if (_dropZone is not null)
        {
            _dropZone = null;
            InvalidateVisual();
        }
    }

    /// <summary>The part of a drive's outline below its two label lines.</summary>
    private static Rect Bar(Rect zone) =>
        new(zone.X + 1, zone.Y + LabelHeight, Math.Max(zone.Width - 2, 0), Math.Max(zone.Height - LabelHeight - 1, 0));

    private static Rect Within(Rect rect, Rect bounds)
    {
        rect.Intersect(bounds);
        return rect.IsEmpty ? new Rect(bounds.Location, new Size(0, 0)) : rect;
    }

    private void Draw(DrawingContext dc, string text, Brush brush, Point at, double maxWidth)
    {
        if (maxWidth < 8)
        {
            return;
        }
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 11, brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        }, at);
    }

    private Brush Find(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
