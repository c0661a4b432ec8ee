namespace ValdeRio.Engine.Models;

/// <summary>The HydraDrive Dock part of the configuration.</summary>
public sealed class HydraDockSettings
{
    public bool Enabled { get; set; }

    /// <summary>Hardware IDs of the USB hub that stands in for a dock.</summary>
    public string[] HubHardwareIds { get; set; } = [];
}
