/*
 * Reads Steam's app manifests from each configured library folder that exists and merges them into
 * the game manifest in a single change. It then sorts the managed games found into those at home
 * and those in other libraries, and raises an event for each group. The answer to the
 * other-library question is recorded per game, and "Always" also saves it into the configuration.
 * Bringing games home checks free space on each game's home drive before handing the game to the
 * mover. Leftover folders on the storage drives are those no stored game's link points to; they
 * can be listed, or removed. Paths are matched after Normalize and compared case-insensitively.
 */
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;

namespace ValdeRio.Engine;

/// <summary>
/// Keeps the manifest in step with what the launchers have installed, asks about games that wait
/// for a yes, finds copies no stored game owns, and brings games home. It moves nothing by itself
/// when scanning: storing is the planner's work, so the licence gate on background work holds.
/// </summary>
public sealed class StartupScanService(
    IConfigService config,
    IRuleResolver rules,
    IHydraManifestService manifest,
    IJunctionService links,
    GameMover mover,
    IStatusService status,
    IHydraLogger logger) : IStartupScanService
{
    /// <summary>
    /// Module tag passed with every log line written here.
    /// </summary>
    private const string Module = "Scan";

    public event EventHandler<NewInstallsDetectedEventArgs>? NewInstallsDetected;

    public event EventHandler<OtherLibraryInstallsDetectedEventArgs>? OtherLibraryInstallsDetected;

    public async Task ScanAsync(CancellationToken cancellationToken)
    {
        var current = config.Current;
        if (!current.EnabledPlatforms.Contains(nameof(GamePlatform.Steam), StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Normalized like the library paths so the comparison below matches. When no home is set
        // it stays empty, no library equals it, and every game falls to the other-library branch.
        var home = string.IsNullOrWhiteSpace(current.SteamLibraryPath) ? string.Empty : Normalize(current.SteamLibraryPath);
        var found = new List<(string Library, string Path, SteamAppState State)>();
        // The home path is appended so it is scanned even when SteamLibraries omits it. Distinct
        // then drops the repeat, so "D:\Lib\" and "D:\Lib" count as one after Normalize.
        foreach (var library in current.SteamLibraries.Append(current.SteamLibraryPath)
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Select(Normalize)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     // A library on a drive that is not connected now is read when it is back.
                     .Where(path => Directory.Exists(Path.Combine(path, "steamapps"))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var state in SteamAppManifest.ReadAll(library))
            {
                // Library "D:\Lib" with InstallDir "Foo" gives "D:\Lib\steamapps\common\Foo", the
                // key matched against VirtualPath.
                found.Add((library, Normalize(Path.Combine(library, "steamapps", "common", state.InstallDir)), state));
            }
        }

        // Incremented inside the change callback and read only after the await.
        var added = 0;
        // All additions and refreshes go through one ChangeAsync call, however many games were
        // found.
        await manifest.ChangeAsync(next =>
        {
            foreach (var (_, path, state) in found)
            {
                // Matching through Same means a difference in case or a trailing separator does
                // not create a second entry.
                var entry = next.Games.FirstOrDefault(game => Same(game.VirtualPath, path));
                if (entry is null)
                {
                    // An app manifest whose folder is not there yet is a download still to come.
                    if (!Directory.Exists(path))
                    {
                        continue;
                    }

                    // The name falls back to InstallDir when the app manifest gives none.
                    entry = new ManifestGameEntry
                    {
                        Name = state.Name ?? state.InstallDir,
                        VirtualPath = path,
                        AppId = state.AppId,
                        Platform = nameof(GamePlatform.Steam),
                    };
                    next.Games.Add(entry);
                    added++;
                }

                // Runs for existing entries as well as new ones, so play time and size follow
                // Steam on every scan.
                entry.LastPlayed = state.LastPlayed;
                // A stored game's bytes are on its storage drive, not behind the link at home.
                entry.SizeDistribution = SizeDistribution.WholeOn(entry.StoredDriveKey ?? DriveRules.NormalizeDriveKey(path), state.SizeOnDisk);
            }
        }, cancellationToken).ConfigureAwait(false);

        if (added > 0)
        {
            logger.Info(Module, $"{added} new game(s) found in the Steam libraries.");
        }

        // Only games at home that the person has not set aside are asked about.
        var atHome = new List<DetectedInstall>();
        var elsewhere = new List<(string Library, DetectedInstall Install)>();
        foreach (var (library, path, _) in found)
        {
            // Reads the manifest after the change, so entries added above are seen. Paths skipped
            // as pending downloads are not found here, and neither are entries whose Status or
            // Managed flag differ.
            if (manifest.Current.Games.FirstOrDefault(game => Same(game.VirtualPath, path)) is not { Status: GameStatus.Managed, Managed: true } entry)
            {
                continue;
            }

            var install = new DetectedInstall { Name = entry.Name, Path = entry.VirtualPath, SizeBytes = entry.SizeDistribution.TotalBytes };
            // For example, home "D:\Lib" and library "d:\lib" are equal here.
            if (string.Equals(library, home, StringComparison.OrdinalIgnoreCase))
            {
                atHome.Add(install);
            }
            else if (entry.OtherLibrary is null)
            {
                // A policy other than Ask or Manage adds the game to neither list, so it is not
                // reported.
                switch (current.Placement.OtherLibraries)
                {
                    case OtherLibraryPolicy.Ask:
                        elsewhere.Add((library, install));
                        break;
                    case OtherLibraryPolicy.Manage:
                        atHome.Add(install);
                        break;
                }
            }
        }

        // With ConvertExisting on, the planner stores these without a question.
        if (atHome.Count > 0 && !current.ConvertExisting)
        {
            // Handlers run synchronously on the scanning thread. With no subscriber nothing
            // happens.
            NewInstallsDetected?.Invoke(this, new NewInstallsDetectedEventArgs(atHome));
        }

        if (elsewhere.Count > 0)
        {
            // Each library is listed once, even when several games come from it.
            OtherLibraryInstallsDetected?.Invoke(this, new OtherLibraryInstallsDetectedEventArgs(
                elsewhere.Select(pair => pair.Library).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                elsewhere.Select(pair => pair.Install).ToList()));
        }
    }

    public async Task ApplyOtherLibraryDecisionAsync(IReadOnlyList<DetectedInstall> installs, OtherLibraryDecision decision)
    {
        // Not now records nothing, so the question comes back with the next scan.
        if (decision == OtherLibraryDecision.Ignore)
        {
            return;
        }

        // Manage and Always are both recorded per game as Manage.
        var answer = decision == OtherLibraryDecision.Leave ? OtherLibraryDecision.Leave : OtherLibraryDecision.Manage;
        await manifest.ChangeAsync(next =>
        {
            // Entries are matched by path. An install with no manifest entry is passed over.
            foreach (var game in next.Games.Where(game => installs.Any(install => Same(install.Path, game.VirtualPath))))
            {
                game.OtherLibrary = answer;
                // Left alone as the tank's "Leave alone" does, so nothing ever moves it.
                if (answer == OtherLibraryDecision.Leave)
                {
                    // Only Leave touches Managed; Manage does not set it back to true.
                    game.Managed = false;
                }
            }
        }, CancellationToken.None).ConfigureAwait(false);

        if (decision == OtherLibraryDecision.Always)
        {
            // A clone is edited and saved, so config.Current keeps the old values until the
            // reload.
            var next = config.Current.Clone();
            next.Placement.OtherLibraries = OtherLibraryPolicy.Manage;
            await config.SaveAsync(next).ConfigureAwait(false);
            // The policy is saved and loaded back into config.Current before the rules are
            // invalidated.
            await config.LoadAsync().ConfigureAwait(false);
            rules.Invalidate();
        }

        // The count is of the installs passed in, not of the entries that matched.
        logger.Info(Module, $"{installs.Count} game(s) in other libraries: {(answer == OtherLibraryDecision.Leave ? "left where they are" : "to be stored")}.");
    }

    public async Task<bool> RevertGameAsync(string virtualPath, CancellationToken cancellationToken, bool requestedByUser)
    {
        if (Find(virtualPath) is not { } game)
        {
            logger.Warning(Module, $"ValdeRio has no record of a game at {virtualPath}.");
            return false;
        }

        if (game.Status != GameStatus.Stored)
        {
            // A game that is not stored is already home, so this counts as success.
            return true;
        }

        // Room is checked before the mover is called, so a game that cannot fit is never started.
        if (MissingRoom(game) is { } problem)
        {
            logger.Warning(Module, $"{problem}, so it stays stored.");
            return false;
        }

        return await mover.BringHomeAsync(game, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RevertReport> RevertAllAsync(CancellationToken cancellationToken)
    {
        // A snapshot of paths taken once. Total in the report counts it even when an entry has
        // vanished by the time its turn comes.
        var stored = manifest.Current.Games.Where(game => game.Status == GameStatus.Stored).Select(game => game.VirtualPath).ToList();
        var returned = 0;
        var problems = new List<string>();
        try
        {
            foreach (var (index, path) in stored.Index())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Read again each time: every move changes the manifest.
                if (Find(path) is not { } game)
                {
                    // A vanished entry counts neither as returned nor as a problem.
                    continue;
                }

                // The percentage comes from the index before the move. With 4 stored games, the
                // third (index 2) shows 50.
                status.ReportProgress(new ProgressUpdate(true, "Bringing games home", game.Name, 100.0 * index / stored.Count));
                if (MissingRoom(game) is { } problem)
                {
                    // A game without room is not attempted, and the loop goes on with the next
                    // one.
                    problems.Add(problem);
                }
                else if (await mover.BringHomeAsync(game, cancellationToken).ConfigureAwait(false))
                {
                    returned++;
                }
                else
                {
                    problems.Add($"{game.Name} could not be brought home");
                }
            }
        }
        finally
        {
            // Done, failed or cancelled, the bar goes away.
            status.ReportProgress(new ProgressUpdate(false, "Bringing games home", null, null));
        }

        var report = new RevertReport { Total = stored.Count, Returned = returned, Problems = problems };
        logger.Info(Module, report.Describe());
        return report;
    }

    /// <summary>
    /// The work is synchronous and runs on the caller's thread; the result comes back already
    /// completed.
    /// </summary>
    public Task<IReadOnlyList<OrphanFolder>> FindOrphansAsync() => Task.FromResult(FindOrphans());

    /// <summary>
    /// A dry run lists the same folders and totals without touching the disk.
    /// </summary>
    public async Task<PurgeReport> PurgeOrphansAsync(bool dryRun, CancellationToken cancellationToken)
    {
        var orphans = FindOrphans();
        if (!dryRun)
        {
            foreach (var orphan in orphans)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A leftover link goes alone, never the folder it points to.
                await Task.Run(() =>
                {
                    if (links.ReadLink(orphan.Path) is null)
                    {
                        GameMover.DeleteFolder(orphan.Path);
                    }
                    else
                    {
                        links.RemoveLink(orphan.Path);
                    }
                }, cancellationToken).ConfigureAwait(false);
                // The size logged is the one measured when listing, which is zero for a link.
                logger.Info(Module, $"Removed the leftover folder {orphan.Path} ({SizeDistribution.Humanize(orphan.Bytes)}).");
            }
        }

        // In a dry run, Bytes is what a real purge would remove.
        return new PurgeReport { Folders = orphans.Count, Bytes = orphans.Sum(orphan => orphan.Bytes), DryRun = dryRun };
    }

    private IReadOnlyList<OrphanFolder> FindOrphans()
    {
        // Where each stored game's link points: those folders are owned.
        var owned = manifest.Current.Games
            .Where(game => game.Status == GameStatus.Stored)
            .Select(game => links.ReadLink(game.VirtualPath))
            .OfType<string>()
            .Select(Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var orphans = new List<OrphanFolder>();
        // A drive whose path does not exist now is skipped.
        foreach (var target in config.Current.Drives.Where(drive => Directory.Exists(drive.Path)))
        {
            // Only the top-level folders under each drive path are checked. A link target
            // "E:\Games\Foo\" normalizes to "E:\Games\Foo", so that folder counts as owned.
            foreach (var folder in Directory.EnumerateDirectories(target.Path).Where(folder => !owned.Contains(Normalize(folder))))
            {
                // Links, the leftover itself or inside it, are not followed: their bytes live elsewhere.
                var files = links.ReadLink(folder) is not null ? [] : new DirectoryInfo(folder)
                    .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                    .ToList();
                // A leftover link reads as empty, because its files are never listed.
                orphans.Add(new OrphanFolder
                {
                    Path = folder,
                    DriveKey = target.DriveKey,
                    Bytes = files.Sum(file => file.Length),
                    IsEmpty = files.Count == 0,
                });
            }
        }

        return orphans;
    }

    private ManifestGameEntry? Find(string virtualPath) =>
        manifest.Current.Games.FirstOrDefault(game => Same(game.VirtualPath, virtualPath));

    /// <summary>Why the game's own drive cannot take it back, or null when it fits.</summary>
    private static string? MissingRoom(ManifestGameEntry game)
    {
        // Free space is asked of the drive under VirtualPath, where the game returns to, not of
        // its storage drive.
        var driveKey = DriveRules.NormalizeDriveKey(game.VirtualPath);
        // A 50 GB game with 30 GB free leaves 20 GB missing and returns a message. Zero or less
        // means it fits and returns null.
        var missing = game.SizeDistribution.TotalBytes - new DriveInfo(driveKey).AvailableFreeSpace;
        return missing > 0 ? $"{game.Name} needs {SizeDistribution.Humanize(missing)} more on {driveKey}" : null;
    }

    /// <summary>
    /// Relative paths resolve against the process's current directory through GetFullPath before
    /// they are compared.
    /// </summary>
    private static bool Same(string left, string right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    // Full, no trailing separator, as the manifest compares paths.
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
