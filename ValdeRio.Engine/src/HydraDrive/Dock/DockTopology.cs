namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>
/// The dock as its controller describes it, in the JSON document the controller serves. Every member
/// has a value when the document leaves it out, because a controller with no dock plugged in may send
/// no more than <c>{"connected": false}</c>.
/// </summary>
public sealed class DockTopology
{
    /// <summary>No dock: what a source holds before its first look.</summary>
    public static DockTopology Disconnected { get; } = new();

    public bool Connected { get; init; }

    public string DockId { get; init; } = string.Empty;

    public DockLink? Link { get; init; }

    public IReadOnlyList<DockBlock> Blocks { get; init; } = [];

    public DockStorage Storage { get; init; } = new(0, 0, 0);
}

/// <summary>How the dock is joined to this PC; <see cref="Kind"/> is "usb" for a cable.</summary>
public sealed record DockLink(string Kind);

/// <summary>The drives in all the dock's bays, added up.</summary>
public sealed record DockStorage(int Drives, long FreeBytes, long CapacityBytes);
