namespace ValdeRio.Engine.Models;

/// <summary>One game to move; a null target drive brings it home.</summary>
public sealed record PlannedMove(string VirtualPath, string Name, string? FromDriveKey, string? TargetDriveKey, long Bytes);
