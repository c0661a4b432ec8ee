namespace ValdeRio.Engine.HydraDrive.Dock;

public enum DockWatchState
{
    /// <summary>Not started, or stopped.</summary>
    Off,

    /// <summary>Started, with no answer yet.</summary>
    Probing,

    /// <summary>The last look at the dock was answered.</summary>
    Watching,

    /// <summary>The last look failed; the source keeps trying.</summary>
    Errored,
}
