namespace ValdeRio.Engine.Models;

/// <summary>A program holding a game's folder open; Description names it ("Steam").</summary>
public sealed record FolderHold(string Description);
