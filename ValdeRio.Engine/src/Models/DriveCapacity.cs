namespace ValdeRio.Engine.Models;

/// <summary>One drive's space as the capacity report sees it.</summary>
public sealed record DriveCapacity(
    string DriveKey,
    string Path,
    long OptimalBytesPerSec,
    long SequentialBytesPerSec,
    long FreeBytes,
    long UsableBytes,
    long ReserveBytes,
    long SpareBytes,
    long TotalBytes,
    bool IsHome,
    DriveKind Kind,
    bool Benchmarked,
    string Notes)
{
    /// <summary>Free space as the volume reports it, before any reserve; <see cref="FreeBytes"/> unless set.</summary>
    public long RawFreeBytes { get; init; } = FreeBytes;

    /// <summary>Bytes used on the drive that no game accounts for.</summary>
    public long OtherUsedBytes { get; init; }

    /// <summary>The launchers that install onto this drive, in words; empty when none.</summary>
    public string Launchers { get; init; } = string.Empty;
}
