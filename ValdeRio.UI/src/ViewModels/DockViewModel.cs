/*
 * Presents an external dock, read from an IDockSource, as bindable properties and one-line status
 * and change messages. The constructor snapshots the source's topology, watch state and last
 * failure, then subscribes to its two events. Each handler hops onto the dispatcher captured at
 * construction, updates fields and raises notifications for every derived property that depends on
 * them. Describe reduces a batch of changes to at most one sentence by testing change kinds in a
 * fixed priority, and DockText formats counts, sizes and faces for those strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using ValdeRio.Engine.HydraDrive.Dock;

namespace ValdeRio.UI.ViewModels;

public sealed class DockViewModel : ObservableObject, IDisposable
{
    private readonly IDockSource _source;
    private readonly Dispatcher _dispatcher;
    private DockTopology _topology;
    private DockWatchState _state;
    private string? _failure;
    private bool _disposed;
    private string _lastChangeText = string.Empty;

    public DockViewModel(IDockSource source, bool isPrototype = false)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // CurrentDispatcher belongs to the constructing thread, so the view model must be built on
        // the UI thread for event updates to reach bindings there.
        _dispatcher = Dispatcher.CurrentDispatcher;
        IsPrototype = isPrototype;
        _topology = source.Topology;
        _state = source.State;
        _failure = source.LastFailure;
        _source.TopologyChanged += OnTopologyChanged;
        _source.StateChanged += OnStateChanged;
    }

    public DockTopology Topology
    {
        get => _topology;
        private set
        {
            // Dependent properties are re-announced only when the topology reference actually
            // changes.
            if (SetProperty(ref _topology, value))
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(ShowCard));
                OnPropertyChanged(nameof(ShowFastRestoreBadge));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool IsActive => _state != DockWatchState.Off;

    public bool IsPrototype { get; }

    /// <summary>
    /// A prototype hides the card while disconnected; otherwise the card stays visible whenever
    /// watching is on, so "No dock is plugged in." can show.
    /// </summary>
    public bool ShowCard => IsActive && (IsConnected || !IsPrototype);

    public bool IsConnected => _topology.Connected;

    public bool ShowFastRestoreBadge =>
        IsConnected &&
        string.Equals(_topology.Link?.Kind, "usb", StringComparison.OrdinalIgnoreCase);

    public string StatusText
    {
        get
        {
            // Probing and Errored outrank the topology, so a stale connected topology is not
            // summarised while the source is in either state.
            if (_state == DockWatchState.Probing)
            {
                return "Looking for the dock...";
            }
            if (_state == DockWatchState.Errored)
            {
                return "The dock isn't answering. Check its USB cable.";
            }
            if (!IsConnected)
            {
                return "No dock is plugged in.";
            }
            // Example: 1 block, 3 drives, 536,870,912,000 bytes free of 2,199,023,255,552 gives "1
            // block · 3 drives · 500 GB free of 2 TB".
            return
                $"{DockText.Count(_topology.Blocks.Count, "block")} · " +
                $"{DockText.Count(_topology.Storage.Drives, "drive")} · " +
                $"{DockText.Size(_topology.Storage.FreeBytes)} free of " +
                $"{DockText.Size(_topology.Storage.CapacityBytes)}";
        }
    }

    /// <summary>
    /// The failure text survives state changes but is exposed only while errored.
    /// </summary>
    public string? FailureDetail => _state == DockWatchState.Errored ? _failure : null;

    public string LastChangeText
    {
        get => _lastChangeText;
        private set
        {
            if (SetProperty(ref _lastChangeText, value))
            {
                OnPropertyChanged(nameof(HasLastChange));
            }
        }
    }

    public bool HasLastChange => _lastChangeText.Length > 0;

    public void Dispose()
    {
        // Makes Dispose safe to call more than once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _source.TopologyChanged -= OnTopologyChanged;
        _source.StateChanged -= OnStateChanged;
    }

    private void OnTopologyChanged(object? sender, DockTopologyChangedEventArgs e)
    {
        OnDispatcher(() =>
        {
            Topology = e.Current;
            var description = Describe(e.Changes, e.Current);
            if (description is not null)
            {
                LastChangeText = description;
            }
        });
    }

    private void OnStateChanged(object? sender, DockWatchStateChangedEventArgs e)
    {
        OnDispatcher(() =>
        {
            _state = e.State;
            // A null Failure keeps the previous message, so re-entering Errored without a new one
            // shows the older text.
            _failure = e.Failure ?? _failure;
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(ShowCard));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(FailureDetail));
        });
    }

    private void OnDispatcher(Action action)
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked when the queued work runs rather than when it is queued, so callbacks
            // already queued before Dispose do nothing afterwards.
            if (!_disposed)
            {
                action();
            }
        }));
    }

    /// <summary>
    /// Priority: unplug (only if now disconnected), extender attached without hardware attached,
    /// extender removed, hardware attached, last drive inserted, last drive removed, last warning
    /// or failing health. Bay indexes are shown one-based. Null means no message, and the caller
    /// then keeps the previous LastChangeText.
    /// </summary>
    private static string? Describe(IReadOnlyList<DockChange> changes, DockTopology current)
    {
        if (changes.Any(change => change.Kind == DockChangeKind.Disconnected) && !current.Connected)
        {
            return "The dock was unplugged.";
        }

        var block = changes
            .LastOrDefault(change => change.Kind == DockChangeKind.BlockAttached && change.Block is { Kind: DockBlockKind.Extender })
            ?.Block;
        if (block is not null)
        {
            // When the whole dock arrived in the same batch, the extender is reported as part of
            // "The dock is connected." instead.
            if (!changes.Any(change => change.Kind == DockChangeKind.HardwareAttached))
            {
                return $"An extender snapped onto the {DockText.Face(block.Face)} of the {Kind(block.ParentBlockId, current)}.";
            }
        }

        if (changes.Any(change => change.Kind == DockChangeKind.BlockDetached && change.Block is { Kind: DockBlockKind.Extender }))
        {
            return "An extender was removed.";
        }

        if (changes.Any(change => change.Kind == DockChangeKind.HardwareAttached))
        {
            return "The dock is connected.";
        }

        var inserted = changes
            .LastOrDefault(change => change.Kind == DockChangeKind.DriveInserted);
        var drive = inserted?.Drive;
        if (drive is not null)
        {
            return $"{drive.Model} went into bay {inserted!.BayIndex + 1} of the {Kind(inserted.Block?.BlockId, current)}.";
        }

        var removed = changes.LastOrDefault(change => change.Kind == DockChangeKind.DriveRemoved);
        if (removed is not null)
        {
            return $"A drive was taken out of bay {removed.BayIndex + 1} of the {Kind(removed.Block?.BlockId, current)}.";
        }

        var alert = changes.LastOrDefault(change =>
            change.Kind == DockChangeKind.HealthChanged &&
            change.Drive?.Health is DriveHealth.Warning or DriveHealth.Failing);
        var warning = alert?.Drive;
        if (warning is not null)
        {
            return warning.Health == DriveHealth.Failing
                ? $"{warning.Model} in bay {alert!.BayIndex + 1} may be failing. Copy anything on it you want to keep."
                : $"{warning.Model} in bay {alert!.BayIndex + 1} is running hot.";
        }

        return null;
    }

    private static string Kind(string? blockId, DockTopology current)
    {
        var block = current.Blocks.FirstOrDefault(b => b.BlockId == blockId);
        // An id matching DockId counts as the base even if no block with it is listed; any other
        // unknown or null id reads as "extender".
        return block?.Kind == DockBlockKind.Base || blockId == current.DockId
            ? "base"
            : "extender";
    }

}

internal static class DockText
{
    public static string Size(long bytes)
    {
        // Divides by 2^30, so sizes are binary gigabytes.
        var gigabytes = bytes / 1_073_741_824d;
        // Examples: 1536 GiB gives "1.5 TB", 150.4 gives "150 GB", 12.34 gives "12.3 GB".
        return gigabytes >= 1024
            ? (gigabytes / 1024).ToString("0.#", CultureInfo.CurrentCulture) + " TB"
            : gigabytes.ToString(gigabytes >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture) + " GB";
    }

    /// <summary>
    /// Only exactly one is singular; 0 gives "0 blocks".
    /// </summary>
    public static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// A null face reads as "side"; otherwise the enum name is lower-cased.
    /// </summary>
    public static string Face(DockFace? face) => face?.ToString().ToLowerInvariant() ?? "side";

    /// <summary>
    /// Health values outside the three listed read as "not reported".
    /// </summary>
    public static string Health(DriveHealth health) => health switch
    {
        DriveHealth.Good => "good",
        DriveHealth.Warning => "running hot",
        DriveHealth.Failing => "may be failing",
        _ => "not reported",
    };
}
