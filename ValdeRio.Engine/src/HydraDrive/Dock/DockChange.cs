namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>
/// One difference between two looks at the dock. <see cref="BayIndex"/> is zero-based and means
/// something only for the drive changes.
/// </summary>
public sealed record DockChange(DockChangeKind Kind, DockBlock? Block = null, DockDrive? Drive = null, int BayIndex = 0);
