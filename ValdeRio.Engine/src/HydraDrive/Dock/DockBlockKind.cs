/*
 * Tells the dock's base block apart from extenders snapped onto other blocks.
 */
namespace ValdeRio.Engine.HydraDrive.Dock;

public enum DockBlockKind
{
    Base,
    Extender,
}
