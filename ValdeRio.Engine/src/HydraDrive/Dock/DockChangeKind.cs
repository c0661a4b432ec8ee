namespace ValdeRio.Engine.HydraDrive.Dock;

public enum DockChangeKind
{
    /// <summary>The dock was unplugged.</summary>
    Disconnected,

    /// <summary>A block appeared; also reported for every block of a dock that is plugged in.</summary>
    BlockAttached,

    /// <summary>The dock was plugged in.</summary>
    HardwareAttached,

    BlockDetached,

    DriveInserted,

    DriveRemoved,

    /// <summary>A drive that stayed in its bay reports another health.</summary>
    HealthChanged,
}
