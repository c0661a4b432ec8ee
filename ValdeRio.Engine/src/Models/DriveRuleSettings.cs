namespace ValdeRio.Engine.Models;

/// <summary>What every included drive must keep to.</summary>
public sealed class DriveRuleSettings
{
    /// <summary>Space each included drive keeps free, in gibibytes.</summary>
    public long MinimumFreeGB { get; set; } = 50;

    /// <summary>Drive keys ("D:") that are never used.</summary>
    public string[] ExcludeDrives { get; set; } = [];
}
