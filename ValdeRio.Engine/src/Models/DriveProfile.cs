namespace ValdeRio.Engine.Models;

/// <summary>One profiled drive.</summary>
public sealed class DriveProfile
{
    public string DriveKey { get; init; } = string.Empty;

    public DriveKind Kind { get; init; }

    public string KindLabel => DescribeKind(Kind);

    public string? Label { get; init; }

    public bool IsSystemDrive { get; init; }

    public long FreeBytes { get; init; }

    public long TotalBytes { get; init; }

    /// <summary>Lower is faster.</summary>
    public int SpeedRank { get; init; }

    /// <summary>The short label the UI shows for a kind.</summary>
    public static string DescribeKind(DriveKind kind) => kind switch
    {
        DriveKind.Nvme => "NVMe SSD",
        DriveKind.Ssd => "SSD",
        DriveKind.Hdd => "Hard disk",
        DriveKind.Removable => "USB drive",
        DriveKind.Network => "Network drive",
        DriveKind.Virtual => "Virtual drive",
        _ => "Unknown drive",
    };
}
