namespace ValdeRio.Engine.Models;

/// <summary>One pass of the background compactor.</summary>
/// <param name="Reason">What started it: "Scheduled", "Startup".</param>
/// <param name="Placed">Games stored by the pass.</param>
/// <param name="Repacked">Games moved between drives by the pass.</param>
public sealed record MaintenanceRun(string Reason, bool Skipped, string? SkipReason, int Placed, int Repacked);
