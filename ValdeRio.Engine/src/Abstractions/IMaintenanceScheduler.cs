using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>The background compactor.</summary>
public interface IMaintenanceScheduler
{
    /// <summary>Holds passes back for a while after the person acts.</summary>
    void NoteUserActivity();

    MaintenanceRun? LastRun { get; }

    DateTimeOffset? LastRunUtc { get; }

    /// <summary>Runs a pass now when one is due (or <paramref name="reason"/> is "Startup"); records it in <see cref="LastRun"/>.</summary>
    Task RunPassAsync(string reason, CancellationToken cancellationToken);
}
