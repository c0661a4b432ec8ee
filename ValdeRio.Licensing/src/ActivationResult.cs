namespace ValdeRio.Licensing;

/// <summary>The outcome of an activation attempt, with a message written for the person at the keyboard.</summary>
public sealed record ActivationResult(bool Success, string? Error, string Message, LicenseInfo Info);
