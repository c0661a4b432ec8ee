using ValdeRio.Engine.HydraDrive.Dock.StandIn;

namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>The dock ValdeRio carries itself: a USB hub on this PC standing in for one.</summary>
public sealed class LocalDockSource : PolledDockSource
{
    /// <summary>Starts looking through <paramref name="probe"/>; stop the running probe before starting another.</summary>
    public void Start(UsbStandInDockProbe probe) => Run(_ => Task.FromResult(probe.Read()));
}
