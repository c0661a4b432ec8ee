namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>The side of its parent an extender snapped onto; shown to people in lower case.</summary>
public enum DockFace
{
    Left,
    Right,
    Top,
    Back,
}
