namespace ValdeRio.Engine.HydraDrive.Dock.StandIn;

/// <summary>The hubs a person can pick in Settings to stand in for a dock.</summary>
public static class UsbStandInHubs
{
    public static IReadOnlyList<UsbHubChoice> List(IReadOnlyList<UsbHub> tree) =>
        tree.Select(hub => new UsbHubChoice(hub.Name, hub.Drives.Count, hub.HardwareIds)).ToList();
}

/// <summary>A hub on offer; <see cref="HardwareIds"/> is what the configuration saves to find it again.</summary>
public sealed record UsbHubChoice(string Name, int Drives, IReadOnlyList<string> HardwareIds);
