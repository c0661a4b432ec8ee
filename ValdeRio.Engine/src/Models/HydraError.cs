namespace ValdeRio.Engine.Models;

/// <summary>An error shown in the main window's banner.</summary>
public sealed record HydraError(string Message, string? Detail);
