namespace ValdeRio.Engine.HydraDrive.Dock.StandIn;

/// <summary>Looks at the USB tree and turns the picked hub into a dock topology.</summary>
public sealed class UsbStandInDockProbe(UsbStandInLayout layout, WindowsUsbTreeReader reader)
{
    /// <summary>
    /// The dock as the hub shows it now; disconnected while the hub is not plugged in. The hub is
    /// found by the same IDs, in any order and case, that Settings saved for it. USB tells nothing of
    /// a drive's health or free space, so neither is reported.
    /// </summary>
    public DockTopology Read()
    {
        var ids = layout.HubHardwareIds;
        var hub = reader.Read().FirstOrDefault(hub => hub.HardwareIds.Count == ids.Count
            && ids.All(id => hub.HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase)));
        if (hub is null)
        {
            return DockTopology.Disconnected;
        }
        var dockId = string.Join(", ", hub.HardwareIds);
        return new DockTopology
        {
            Connected = true,
            DockId = dockId,
            Link = new DockLink("usb"),
            Blocks = [new DockBlock(dockId, DockBlockKind.Base, null, null, hub.Drives.Select(model => new DockDrive(model, DriveHealth.NotReported)).ToList())],
            Storage = new DockStorage(hub.Drives.Count, 0, 0),
        };
    }
}
