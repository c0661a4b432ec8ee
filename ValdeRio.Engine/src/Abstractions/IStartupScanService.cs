using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>Finds new installs, games in other libraries and leftovers, and brings games home.</summary>
public interface IStartupScanService
{
    event EventHandler<NewInstallsDetectedEventArgs> NewInstallsDetected;

    event EventHandler<OtherLibraryInstallsDetectedEventArgs> OtherLibraryInstallsDetected;

    /// <summary>Reads every managed launcher's libraries into the manifest and raises the questions.</summary>
    Task ScanAsync(CancellationToken cancellationToken);

    Task ApplyOtherLibraryDecisionAsync(IReadOnlyList<DetectedInstall> installs, OtherLibraryDecision decision);

    /// <summary>Brings one stored game home; true when it is home.</summary>
    Task<bool> RevertGameAsync(string virtualPath, CancellationToken cancellationToken, bool requestedByUser);

    Task<RevertReport> RevertAllAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OrphanFolder>> FindOrphansAsync();

    /// <summary>Deletes leftover folders; with <paramref name="dryRun"/> only counts them.</summary>
    Task<PurgeReport> PurgeOrphansAsync(bool dryRun, CancellationToken cancellationToken);
}
