namespace ValdeRio.Engine.Models;

/// <summary>What kind of storage a drive is. Faster kinds come first.</summary>
public enum DriveKind
{
    Unknown,
    Nvme,
    Ssd,
    Hdd,
    Removable,
    Network,
    Virtual,
}
