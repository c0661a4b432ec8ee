using System.Diagnostics;
using System.Runtime.InteropServices;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;

namespace ValdeRio.Engine;

/// <summary>
/// Decides where every game belongs, in the UI's own words: a game moves whole; hot games go to the
/// fastest included drive with room, cold ones to the slowest; a pin wins; a left-alone game never
/// moves; a game at home waits for the person's yes unless ConvertExisting is on, and one in another
/// library for the answer the scan asked for. The included drives are taken in the configuration's
/// order, fastest first, as the tank draws them, and their room is the capacity report's, which
/// already keeps each drive's reserve and limit.
/// </summary>
public sealed class StoragePlanningService(
    IRuleResolver rules,
    IHydraManifestService manifest,
    ISpaceManager space,
    ILicenseService license,
    IJunctionService links,
    IStatusService status,
    IHydraLogger logger,
    GameMover mover) : IStoragePlanningService
{
    private const string Module = "Planner";

    public event EventHandler<DecompressionFailedEventArgs>? DecompressionFailed;

    public Task<StoragePlan> PlanAsync(CancellationToken cancellationToken, IReadOnlyCollection<string>? approvedAtHome = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var config = rules.Config;
        var approved = (approvedAtHome ?? []).Select(Trim).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var drives = Drives();
        var moves = new List<PlannedMove>();
        var waiting = new List<DetectedInstall>();

        // The free plan sorts onto one drive an operation: the one the first move picks.
        string? only = null;
        foreach (var game in manifest.Current.Games.Where(game => game.Managed))
        {
            var bytes = game.SizeDistribution.TotalBytes;
            var current = CurrentDrive(game, config);

            // A game in another library moves once the person said Manage; with the policy Manage it
            // waits like a game at home, otherwise the scan's own question comes first.
            var waits = game.Status != GameStatus.Stored && game.OtherLibrary != OtherLibraryDecision.Manage;
            if (waits && current is not null && config.Placement.OtherLibraries != OtherLibraryPolicy.Manage)
            {
                continue;
            }

            if (waits && !config.ConvertExisting && !approved.Contains(Trim(game.VirtualPath)))
            {
                waiting.Add(new DetectedInstall { Name = game.Name, Path = game.VirtualPath, SizeBytes = bytes });
                continue;
            }

            var open = only is null ? drives : drives.Where(drive => Same(drive.Key, only) || Same(drive.Key, current)).ToList();
            if (Choose(game, open, current) is not { } target || Same(target.Key, current))
            {
                continue;
            }

            target.Room -= bytes;
            moves.Add(new PlannedMove(game.VirtualPath, game.Name, current ?? config.HomeDriveKey, target.Key, bytes));
            if (!license.AllowsMultiDriveOptimization)
            {
                only = target.Key;
            }
        }

        return Task.FromResult(new StoragePlan { Moves = moves, WaitingAtHome = waiting });
    }

    public async Task<ApplyResult> ApplyAsync(StoragePlan plan, bool requestedByUser, CancellationToken cancellationToken)
    {
        var homeKey = rules.Config.HomeDriveKey;
        int moved = 0, failed = 0;
        var freed = 0L;
        try
        {
            foreach (var (index, move) in plan.Moves.Index())
            {
                cancellationToken.ThrowIfCancellationRequested();
                status.ReportProgress(new ProgressUpdate(true, "Organizing", move.Name, 100.0 * index / plan.Moves.Count));
                var game = Find(move.VirtualPath);
                var target = rules.Targets.FirstOrDefault(target => Same(target.DriveKey, move.TargetDriveKey));
                var leavesHome = game is not null && game.Status != GameStatus.Stored && Same(move.FromDriveKey, homeKey);
                var done = false;
                try
                {
                    done = game is not null && target is not null
                           && await MoveAsync(game, target, useAdministrator: false, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A drive unplugged since the plan was made; the other moves still go ahead.
                    logger.Error(Module, $"{move.Name} could not be moved.", exception);
                }

                if (done)
                {
                    moved++;
                    freed += leavesHome ? move.Bytes : 0;
                }
                else
                {
                    failed++;
                }
            }

            await CompressColdAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Done, failed or cancelled, the bar goes away.
            status.ReportProgress(new ProgressUpdate(false, "Organizing", null, null));
        }

        var result = new ApplyResult { Moved = moved, Failed = failed, BytesFreed = freed };
        logger.Info(Module, result.Describe());
        if (requestedByUser && failed > 0)
        {
            // The person pressed the button and waits for the result, so the why is put in front of them.
            status.ReportError(new HydraError(result.Describe(), $"The activity log ({logger.LogFilePath}) says why each game stayed where it was."));
        }

        return result;
    }

    public async Task<bool> PlaceGameAsync(string virtualPath, string? driveKey, CancellationToken cancellationToken, bool useAdministrator)
    {
        if (Find(virtualPath) is not { } game)
        {
            logger.Warning(Module, $"ValdeRio has no record of a game at {virtualPath}.");
            return false;
        }

        var current = CurrentDrive(game, rules.Config);
        var drives = Drives();
        var named = driveKey is null ? null : DriveRules.NormalizeDriveKey(driveKey);
        var open = drives.Where(drive => named is null || Same(drive.Key, named)).ToList();
        if (open.Count == 0)
        {
            logger.Warning(Module, $"{named} is not one of your included drives, so {game.Name} was not moved.");
            return false;
        }

        var target = named is null ? Choose(game, open, current) : open.FirstOrDefault(drive => Same(drive.Key, current) || drive.Room >= game.SizeDistribution.TotalBytes);
        if (target is null)
        {
            logger.Warning(Module, $"{named ?? "No included drive"} has no room for {game.Name} ({SizeDistribution.Humanize(game.SizeDistribution.TotalBytes)}), so it stays where it is.");
            return false;
        }

        return Same(target.Key, current) || await MoveAsync(game, target.Target, useAdministrator, cancellationToken).ConfigureAwait(false);
    }

    public Task KeepCompressedAsync(string virtualPath, bool keep) =>
        manifest.UpdateAsync(virtualPath, entry => entry.KeepCompressed = keep, CancellationToken.None);

    public async Task<bool> DecompressGameAsync(string virtualPath, CancellationToken cancellationToken)
    {
        if (Find(virtualPath) is not { } game)
        {
            logger.Warning(Module, $"ValdeRio has no record of a game at {virtualPath}.");
            return false;
        }

        if (!game.Compressed)
        {
            return true;
        }

        var problem = await CompactAsync(game, compress: false, cancellationToken).ConfigureAwait(false);
        if (problem is not null)
        {
            logger.Warning(Module, $"{game.Name} could not be decompressed: {problem}.");
        }

        return problem is null;
    }

    public async Task CheckPlayedCompressedAsync(CancellationToken cancellationToken)
    {
        // Played again means hot again; a game the person chose to keep compressed is not asked about.
        var played = manifest.Current.Games
            .Where(game => game.Status == GameStatus.Stored && game.Compressed && !game.KeepCompressed && rules.IsHot(game.LastPlayed))
            .ToList();
        foreach (var game in played)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await CompactAsync(game, compress: false, cancellationToken).ConfigureAwait(false) is { } problem)
            {
                logger.Warning(Module, $"{game.Name} was played again but could not be decompressed: {problem}.");
                DecompressionFailed?.Invoke(this, new DecompressionFailedEventArgs(game.VirtualPath, game.Name, game.StoredDriveKey ?? string.Empty, problem));
            }
        }
    }

    /// <summary>Stores or relocates one game; the mover copies files plain, so a compressed game's new copy is not.</summary>
    private async Task<bool> MoveAsync(ManifestGameEntry game, DriveTarget target, bool useAdministrator, CancellationToken cancellationToken)
    {
        if (!await mover.StoreAsync(game, target, cancellationToken, useAdministrator).ConfigureAwait(false))
        {
            return false;
        }

        if (game.Compressed)
        {
            await manifest.UpdateAsync(game.VirtualPath, entry => (entry.Compressed, entry.CompressedBytes) = (false, 0), CancellationToken.None).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>With CompressCold on a plan that has cold storage, compresses the cold stored games in place.</summary>
    private async Task CompressColdAsync(CancellationToken cancellationToken)
    {
        if (!rules.Config.Placement.CompressCold || !license.AllowsColdStorage)
        {
            return;
        }

        var cold = manifest.Current.Games
            .Where(game => game.Managed && game.Status == GameStatus.Stored && !game.Compressed && !rules.IsHot(game.LastPlayed))
            .ToList();
        foreach (var game in cold)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await CompactAsync(game, compress: true, cancellationToken).ConfigureAwait(false) is { } problem)
            {
                logger.Warning(Module, $"{game.Name} was not compressed: {problem}.");
            }
        }
    }

    /// <summary>
    /// Compresses or decompresses a stored game where it is, with Windows' compact tool (NTFS only),
    /// and records it; null on success, else what went wrong in words.
    /// </summary>
    private async Task<string?> CompactAsync(ManifestGameEntry game, bool compress, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "compressing and decompressing games needs Windows' compact tool, which this system does not have";
        }

        var folder = links.ReadLink(game.VirtualPath) ?? game.VirtualPath;
        var volume = new DriveInfo(Path.GetPathRoot(folder)!);
        if (!string.Equals(volume.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return $"{game.StoredDriveKey} is formatted {volume.DriveFormat}, and only NTFS drives compress files";
        }

        if (!compress && volume.AvailableFreeSpace < game.SizeDistribution.TotalBytes - game.CompressedBytes)
        {
            return $"{game.StoredDriveKey} has too little free space to hold it uncompressed";
        }

        status.ReportMove(new MoveProgress(compress ? MoveKind.CompressInPlace : MoveKind.DecompressInPlace, game.VirtualPath, game.StoredDriveKey, 0));
        try
        {
            // /S without a folder works on the working folder and everything under it; /A takes hidden and system files too.
            using var process = Process.Start(new ProcessStartInfo("compact.exe")
            {
                ArgumentList = { compress ? "/C" : "/U", "/S", "/A", "/Q" },
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            if (process.ExitCode != 0)
            {
                return $"Windows' compact tool stopped with code {process.ExitCode}, often because a file is in use";
            }
        }
        finally
        {
            status.ReportMove(null);
        }

        var onDisk = compress ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(OnDiskBytes) : 0;
        await manifest.UpdateAsync(game.VirtualPath, entry => (entry.Compressed, entry.CompressedBytes) = (compress, onDisk), CancellationToken.None).ConfigureAwait(false);
        logger.Info(Module, compress
            ? $"{game.Name} is compressed on {game.StoredDriveKey} ({SizeDistribution.Humanize(onDisk)} on disk)."
            : $"{game.Name} is decompressed on {game.StoredDriveKey}.");
        return null;
    }

    /// <summary>The included drives that are ready, fastest first, each with its room now.</summary>
    private List<Drive> Drives()
    {
        var capacity = space.GetCapacity();
        return rules.Targets
            .Select(target => (target, report: capacity.Included.FirstOrDefault(drive => Same(drive.DriveKey, target.DriveKey))))
            .Where(pair => pair.report is not null)
            .Select(pair => new Drive(pair.target, pair.report!.UsableBytes))
            .ToList();
    }

    /// <summary>The drive a pin names, else the fastest (hot) or slowest (cold) with room; the game's own drive always has room for it.</summary>
    private Drive? Choose(ManifestGameEntry game, List<Drive> drives, string? current)
    {
        var pin = rules.PinnedDrive(game.Name);
        var order = pin is not null ? drives.Where(drive => Same(drive.Key, pin))
            : rules.IsHot(game.LastPlayed) ? drives
            : Enumerable.Reverse(drives);
        return order.FirstOrDefault(drive => Same(drive.Key, current) || drive.Room >= game.SizeDistribution.TotalBytes);
    }

    /// <summary>The drive a game's bytes are on: null while it is at home, where it never stays.</summary>
    private static string? CurrentDrive(ManifestGameEntry game, HydraConfig config)
    {
        if (game.Status == GameStatus.Stored)
        {
            return game.StoredDriveKey;
        }

        var key = DriveRules.NormalizeDriveKey(game.VirtualPath);
        return Same(key, config.HomeDriveKey) ? null : key;
    }

    private ManifestGameEntry? Find(string virtualPath) =>
        manifest.Current.Games.FirstOrDefault(game => Same(Trim(game.VirtualPath), Trim(virtualPath)));

    private static string Trim(string path) => Path.TrimEndingDirectorySeparator(path);

    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string fileName, out uint high);

    private static long OnDiskBytes(string file)
    {
        var low = GetCompressedFileSizeW(file, out var high);
        return ((long)high << 32) | low;
    }

    /// <summary>An included drive as one plan sees it: its target and the room not yet planned for.</summary>
    private sealed class Drive(DriveTarget target, long room)
    {
        public DriveTarget Target { get; } = target;

        public string Key => Target.DriveKey;

        public long Room { get; set; } = room;
    }
}
