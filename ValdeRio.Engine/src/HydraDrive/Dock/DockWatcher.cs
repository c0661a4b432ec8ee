namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>Watches a HydraDrive Dock through its controller.</summary>
public sealed class DockWatcher(DockTopologyClient client) : PolledDockSource
{
    /// <summary>Starts asking the controller at <paramref name="controller"/> (an http or https address) for the dock.</summary>
    public void Start(Uri controller) => Run(token => client.ReadAsync(controller, token));
}
