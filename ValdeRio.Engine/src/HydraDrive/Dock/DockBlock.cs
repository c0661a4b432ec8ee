namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>
/// One block of the dock: the base, or an extender snapped onto a face of another block.
/// <see cref="Bays"/> holds one entry a bay, in bay order, null where the bay is empty.
/// </summary>
public sealed record DockBlock(string BlockId, DockBlockKind Kind, DockFace? Face, string? ParentBlockId, IReadOnlyList<DockDrive?> Bays);

/// <summary>A drive sitting in a bay.</summary>
public sealed record DockDrive(string Model, DriveHealth Health);
