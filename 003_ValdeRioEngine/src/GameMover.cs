using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Moves one game whole: to an included drive with a link left where its launcher looks, between
/// included drives, and home again. A failure or cancel rolls back, so no game is left half-moved.
/// </summary>
public sealed class GameMover(
    IHydraManifestService manifest,
    IJunctionService links,
    IFolderAccessService access,
    ILauncherActivity launchers,
    IElevatedSwap elevated,
    IStatusService status,
    IHydraLogger logger)
{
    /// <summary>
    /// Stores <paramref name="game"/> in <paramref name="target"/>'s folder (or moves a stored game
    /// there from another drive); true when it is stored there. A blocked game is recorded and
    /// left where it is; with <paramref name="useAdministrator"/> the last steps run elevated.
    /// </summary>
    public Task<bool> StoreAsync(ManifestGameEntry game, DriveTarget target, CancellationToken cancellationToken, bool useAdministrator = false)
    {
        throw new NotImplementedException();
    }

    /// <summary>Brings a stored game home; true when it is home.</summary>
    public Task<bool> BringHomeAsync(ManifestGameEntry game, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
