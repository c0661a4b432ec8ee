namespace ValdeRio.Engine.Models;

/// <summary>The move in progress.</summary>
public sealed record MoveProgress(MoveKind Kind, string VirtualPath, string? TargetDriveKey, double Percent);
