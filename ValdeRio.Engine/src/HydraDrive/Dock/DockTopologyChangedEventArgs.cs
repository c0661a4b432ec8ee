namespace ValdeRio.Engine.HydraDrive.Dock;

public sealed class DockTopologyChangedEventArgs(DockTopology current, IReadOnlyList<DockChange> changes) : EventArgs
{
    public DockTopology Current { get; } = current;

    /// <summary>What turned the previous topology into <see cref="Current"/>; empty when only the free space moved.</summary>
    public IReadOnlyList<DockChange> Changes { get; } = changes;
}
