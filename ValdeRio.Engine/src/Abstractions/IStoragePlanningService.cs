using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>Decides where every game belongs and carries it out.</summary>
public interface IStoragePlanningService
{
    event EventHandler<DecompressionFailedEventArgs> DecompressionFailed;

    /// <summary>One game to <paramref name="driveKey"/>, or where the rules say when null; true when it ended up there.</summary>
    Task<bool> PlaceGameAsync(string virtualPath, string? driveKey, CancellationToken cancellationToken, bool useAdministrator);

    /// <summary>Records that this game stays compressed and is not asked about again.</summary>
    Task KeepCompressedAsync(string virtualPath, bool keep);

    Task<bool> DecompressGameAsync(string virtualPath, CancellationToken cancellationToken);

    /// <summary>Checks compressed games played again and decompresses them; raises <see cref="DecompressionFailed"/> when that fails.</summary>
    Task CheckPlayedCompressedAsync(CancellationToken cancellationToken);

    Task<StoragePlan> PlanAsync(CancellationToken cancellationToken, IReadOnlyCollection<string>? approvedAtHome = null);

    Task<ApplyResult> ApplyAsync(StoragePlan plan, bool requestedByUser, CancellationToken cancellationToken);
}
