namespace ValdeRio.Engine.HydraDrive.Dock.StandIn;

/// <summary>Which hub stands in for the dock: the hub with these hardware IDs is the base block.</summary>
public sealed class UsbStandInLayout
{
    private UsbStandInLayout(IReadOnlyList<string> hubHardwareIds) => HubHardwareIds = hubHardwareIds;

    public IReadOnlyList<string> HubHardwareIds { get; }

    /// <summary>The hub is the base, and each disk drive under it sits in a bay of its own.</summary>
    public static UsbStandInLayout Standard(string[] hubHardwareIds) => new(hubHardwareIds);
}
