using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;

namespace ValdeRio.Engine;

/// <summary>
/// The compactor: every <see cref="PlacementSettings.IntervalHours"/> it asks the planner where
/// every game belongs and carries that out, so hot games sit on fast drives, cold ones on slow
/// drives and the home drive keeps room for downloads. It queues behind what the person started
/// and holds back for a while after they act.
/// </summary>
public sealed class MaintenanceScheduler(
    IConfigService config,
    IStoragePlanningService planning,
    IHydraManifestService manifest,
    IOperationCoordinator operations,
    ILicenseService license,
    IHydraLogger logger) : IMaintenanceScheduler
{
    public const string StartupReason = "Startup";

    private const string ModuleName = "Compactor";

    /// <summary>How long passes wait after the person last acted.</summary>
    private static readonly TimeSpan HoldBack = TimeSpan.FromMinutes(15);

    private readonly Lock _lock = new();
    // The first scheduled pass comes an interval after ValdeRio started, not at once.
    private DateTimeOffset _lastPassUtc = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastActivityUtc = DateTimeOffset.MinValue;
    private MaintenanceRun? _lastRun;
    private DateTimeOffset? _lastRunUtc;

    public MaintenanceRun? LastRun
    {
        get { lock (_lock) return _lastRun; }
    }

    public DateTimeOffset? LastRunUtc
    {
        get { lock (_lock) return _lastRunUtc; }
    }

    public void NoteUserActivity()
    {
        lock (_lock) _lastActivityUtc = DateTimeOffset.UtcNow;
    }

    public async Task RunPassAsync(string reason, CancellationToken cancellationToken)
    {
        var placement = config.Current.Placement;
        lock (_lock)
        {
            if (reason != StartupReason && DateTimeOffset.UtcNow - _lastPassUtc < TimeSpan.FromHours(placement.IntervalHours))
            {
                return;
            }
        }

        // Checked before queuing, so a pass that would only be skipped never shows as an operation.
        var skip = !placement.CompactorEnabled ? "the compactor is off in Settings"
            : !license.AllowsBackgroundAutomation ? "the free plan moves games only when you ask"
            : null;
        if (skip is not null)
        {
            Record(new MaintenanceRun(reason, true, skip, 0, 0));
            return;
        }

        if (HeldBack(reason))
        {
            return;
        }

        await operations.RunAsync("Compacting", async token =>
        {
            // Again once its turn came: the person may have acted while it waited.
            if (HeldBack(reason))
            {
                return;
            }

            using var both = CancellationTokenSource.CreateLinkedTokenSource(token, cancellationToken);
            // Counted from the manifest, before and after, so a move that failed is not counted. The
            // manifest is replaced, never changed in place, so the list read now stays as it is.
            var before = manifest.Current.Games;
            var plan = await planning.PlanAsync(both.Token).ConfigureAwait(false);
            // Applied even with no move: applying is also where cold stored games are compressed.
            await planning.ApplyAsync(plan, false, both.Token).ConfigureAwait(false);

            var placed = 0;
            var repacked = 0;
            foreach (var game in manifest.Current.Games.Where(game => game.StoredDriveKey is not null))
            {
                var was = before.FirstOrDefault(old => old.VirtualPath == game.VirtualPath)?.StoredDriveKey;
                if (was is null)
                {
                    placed++;
                }
                else if (!string.Equals(was, game.StoredDriveKey, StringComparison.OrdinalIgnoreCase))
                {
                    repacked++;
                }
            }

            Record(new MaintenanceRun(reason, false, null, placed, repacked));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// True, with the skip recorded, while the person acted a moment ago. Such a pass does not
    /// count as the interval's pass, so the next check tries again.
    /// </summary>
    private bool HeldBack(string reason)
    {
        lock (_lock)
        {
            if (DateTimeOffset.UtcNow - _lastActivityUtc >= HoldBack)
            {
                return false;
            }

            _lastRun = new MaintenanceRun(reason, true, "you were organizing games a moment ago", 0, 0);
            _lastRunUtc = DateTimeOffset.UtcNow;
        }

        logger.Info(ModuleName, $"{reason} pass held back: you were organizing games a moment ago.");
        return true;
    }

    private void Record(MaintenanceRun run)
    {
        lock (_lock)
        {
            _lastRun = run;
            _lastPassUtc = DateTimeOffset.UtcNow;
            _lastRunUtc = _lastPassUtc;
        }

        logger.Info(ModuleName, run.Skipped
            ? $"{run.Reason} pass skipped: {run.SkipReason}."
            : $"{run.Reason} pass: {run.Placed} stored, {run.Repacked} moved between drives.");
    }
}
