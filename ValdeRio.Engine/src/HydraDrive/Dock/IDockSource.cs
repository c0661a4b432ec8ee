namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>Where the dock card learns what is plugged in: a controller or the built-in USB stand-in.</summary>
public interface IDockSource
{
    /// <summary>The dock as last seen; never null, so a card can be drawn before the first look.</summary>
    DockTopology Topology { get; }

    DockWatchState State { get; }

    /// <summary>The last failure in words; kept after the source recovers.</summary>
    string? LastFailure { get; }

    /// <summary>Raised on a worker thread.</summary>
    event EventHandler<DockTopologyChangedEventArgs> TopologyChanged;

    /// <summary>Raised on a worker thread.</summary>
    event EventHandler<DockWatchStateChangedEventArgs> StateChanged;
}
