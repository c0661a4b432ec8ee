namespace ValdeRio.Engine.Models;

/// <summary>A folder in a drive's target folder that no stored game points at.</summary>
public sealed class OrphanFolder
{
    public string Path { get; init; } = string.Empty;

    public string DriveKey { get; init; } = string.Empty;

    public long Bytes { get; init; }

    public bool IsEmpty { get; init; }
}
