using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;
using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// What the Tank pages show before ValdeRio runs once: the configuration it would
/// write, the library it would take over, and how much space there is for it.
/// </summary>
public static class TankPreview
{
    /// <summary>One gibibyte, in bytes, as drive space is counted and Windows counts it.</summary>
    private const long BytesPerGB = 1024L * 1024L * 1024L;

    /// <summary>
    /// Profiles the drives, finds the Steam libraries, and settles where the Tank would
    /// put things and how much room those drives have.
    /// </summary>
    /// <remarks>The default library is not assumed: it is found the same way the engine would find it.</remarks>
    public static async Task<Result?> BuildAsync(ISteamLibraryLocator steam, IDriveProfiler profiler, CancellationToken cancellationToken)
    {
        // With no library there is nothing to preview, so the caller gets null rather than an
        // empty result.
        var libraries = await steam.DetectAsync(cancellationToken).ConfigureAwait(false);
        if (libraries.Count == 0)
        {
            return null;
        }

        // When no default library is found, the first detected one stands in as home.
        var home = await steam.FindDefaultLibraryAsync(libraries, cancellationToken).ConfigureAwait(false) ?? libraries[0];

        var profiles = profiler.ProfileAll();
        // Drive keys are compared case-insensitively throughout, so "c:" and "C:" count as the
        // same drive.
        var homeKey = DriveRules.NormalizeDriveKey(home.Path);

        // The defaults already hold the rule set ValdeRio ships with; only the libraries
        // and the drives it would use are filled in.
        var config = HydraConfig.CreateDefault();
        config.SteamLibraryPath = home.Path;
        config.SteamLibraries = [.. libraries.Select(library => library.Path)];
        // Targets leave out the home drive, the system drive and virtual drives; faster ranks come
        // first, and among equal ranks the larger drive wins.
        config.Drives = [.. profiles
            .Where(profile => !string.Equals(profile.DriveKey, homeKey, StringComparison.OrdinalIgnoreCase)
                && !profile.IsSystemDrive
                && profile.Kind != DriveKind.Virtual)
            .OrderBy(profile => profile.SpeedRank).ThenByDescending(profile => profile.TotalBytes)
            .Select(profile => new DriveTarget { Path = Path.Combine(profile.DriveKey + Path.DirectorySeparatorChar, "ValdeRio") })];

        // Every drive is described the way the Drives page shows it, with the reserve kept
        // free on the ones ValdeRio may move games onto. The home drive's reserve is zero.
        var floorBytes = config.DriveRules.MinimumFreeGB * BytesPerGB;

        var drives = new List<DriveCapacity>();
        // The home drive is listed first and keeps nothing in reserve, since games are moved off
        // it rather than onto it.
        var homeDrive = Describe(homeKey, isHome: true, reserve: 0L, profiles, profiler);
        if (homeDrive is not null)
        {
            drives.Add(homeDrive);
        }

        foreach (var drive in config.Drives)
        {
            // A target that is unplugged or not ready is skipped, so the list can be shorter than
            // config.Drives.
            var target = Describe(drive.DriveKey, isHome: false, reserve: floorBytes, profiles, profiler);
            if (target is not null)
            {
                drives.Add(target);
            }
        }

        // Only target drives add to the usable total; with a 50 GB reserve, a target with 120 GB
        // free adds 70 GB and one with 30 GB free adds 0.
        var capacity = new SpaceCapacity(drives,
            drives.Where(drive => !drive.IsHome).Sum(drive => drive.UsableBytes));

        // The manifest lists the games already installed in every library.
        var manifest = new HydraManifest();
        foreach (var library in libraries)
        {
            // Cancellation is checked once per library, because reading the manifests is the slow
            // part.
            cancellationToken.ThrowIfCancellationRequested();

            IReadOnlyList<SteamAppState> states;
            try
            {
                // A library whose manifests cannot be read is skipped, so the other libraries
                // still show up.
                states = SteamAppManifest.ReadAll(library.Path);
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var state in states)
            {
                var installPath = Path.Combine(library.CommonPath, state.InstallDir);
                // Entries with no install folder, or whose folder is gone, are left out, so
                // GameCount counts only games present on disk.
                if (string.IsNullOrWhiteSpace(state.InstallDir) || !Directory.Exists(installPath))
                {
                    continue;
                }

                // Each game is counted whole on the drive its folder sits on, and a negative
                // reported size becomes zero.
                manifest.Games.Add(new ManifestGameEntry
                {
                    Name = string.IsNullOrWhiteSpace(state.Name) ? state.InstallDir : state.Name,
                    VirtualPath = installPath,
                    AppId = state.AppId,
                    Status = GameStatus.Managed,
                    LastPlayed = state.LastPlayed,
                    SizeDistribution = SizeDistribution.WholeOn(DriveRules.NormalizeDriveKey(installPath), Math.Max(0L, state.SizeOnDisk)),
                });
            }
        }

        // GameCount is taken after the filtering above, so it can be lower than the number of
        // manifests read.
        return new Result(config, manifest, capacity, manifest.Games.Count, libraries.Count);
    }

    /// <summary>
    /// One drive, or null when it is not there now — a library folder can point at a drive
    /// that has been unplugged since, and a missing entry beats a crashed preview.
    /// </summary>
    private static DriveCapacity? Describe(string driveKey, bool isHome, long reserve, IReadOnlyList<DriveProfile> profiles, IDriveProfiler profiler)
    {
        try
        {
            // DriveInfo needs the root form, so "D:" becomes "D:\".
            var probe = new DriveInfo(driveKey + Path.DirectorySeparatorChar);
            if (!probe.IsReady)
            {
                return null;
            }

            var profile = profiles.FirstOrDefault(profile => string.Equals(profile.DriveKey, driveKey, StringComparison.OrdinalIgnoreCase));
            // A drive missing from the profiles, such as one plugged in after profiling, is
            // classified on the spot.
            var kind = profile?.Kind ?? profiler.Classify(driveKey);
            var free = probe.AvailableFreeSpace;

            // Speeds stay zero because no benchmark runs for a preview; free and spare space are
            // the same figure here.
            return new DriveCapacity(
                DriveKey: driveKey,
                Path: driveKey,
                OptimalBytesPerSec: 0,
                SequentialBytesPerSec: 0,
                FreeBytes: free,
                UsableBytes: Math.Max(0L, free - reserve),
                ReserveBytes: reserve,
                SpareBytes: free,
                TotalBytes: probe.TotalSize,
                IsHome: isHome,
                Kind: kind,
                Benchmarked: false,
                Notes: string.Empty);
        }
        catch (Exception)
        {
            // A drive can vanish or refuse access between the ready check and the reads; that
            // drive is dropped instead of failing the preview.
            return null;
        }
    }

    /// <param name="Capacity">
    /// The one set of numbers a Tank page counts from, so nothing rebuilds the list on
    /// its own and disagrees.
    /// </param>
    /// <param name="GameCount">How many installed games the Steam libraries name.</param>
    /// <param name="LibraryCount">How many Steam libraries were found.</param>
    public sealed record Result(HydraConfig Config, HydraManifest Manifest, SpaceCapacity Capacity, int GameCount, int LibraryCount);
}
