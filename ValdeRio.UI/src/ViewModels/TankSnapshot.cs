using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// One ready drive on the map — the home drive or another library drive. A plain record of numbers
/// in gigabytes: the app thinks in gigabytes, so the Tank page never converts units.
/// </summary>
/// <param name="Key">The drive root, as the capacity report or the Steam library list names it.</param>
/// <param name="IsHome">The Hydra home drive — the one most games leave.</param>
/// <param name="FreeGB">Space physically free on the drive, gigabytes.</param>
/// <param name="KeepGB">The reserve kept free on this drive, gigabytes; zero for the home drive and for drives the capacity report left out.</param>
/// <param name="OtherGB">Gigabytes on the drive that no game on the map accounts for — the drive's own system and other files.</param>
/// <param name="TotalGB">Gigabytes the drive holds in all.</param>
/// <param name="IsIncluded">Whether the capacity report evaluated this drive.</param>
/// <param name="HomeFor">The launcher libraries the scan found on this drive, for the drive's dot; empty when none.</param>
/// <param name="OrphanGB">The gigabytes of orphan folders (installs no manifest entry accounts for) sitting on this drive — space already spent that only Clean reclaims.</param>
/// <param name="OrphanCount">How many orphan folders those are — the Clean button names the count.</param>
public sealed record TankZone(
    string Key,
    string KindLabel,
    bool IsHome,
    double FreeGB,
    double KeepGB,
    double OtherGB,
    double TotalGB
)
{
    /// <summary>
    /// Defaults to true because evaluated drives are built without setting it; only drives added
    /// outside the capacity report set it false.
    /// </summary>
    public bool IsIncluded { get; init; } = true;

    /// <summary>
    /// Stays empty for drives added from the Steam library list, since the scan named no launcher
    /// for them there.
    /// </summary>
    public string HomeFor { get; init; } = string.Empty;

    public double OrphanGB { get; init; }

    public int OrphanCount { get; init; }
}

/// <summary>
/// One game on the Tank page. <see cref="Where"/> is the drive key it stands on, or <c>null</c> when it stands on the
/// home drive. Games off the map are not listed; the snapshot only counts them.
/// </summary>
public sealed class TankGame
{
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Kept as the manifest records it, even for a stored game whose bytes sit on its scratch
    /// drive.
    /// </summary>
    public string VirtualPath { get; init; } = string.Empty;

    /// <summary>
    /// The full install size from the size distribution, uncompressed, in gigabytes.
    /// </summary>
    public double GB { get; init; }

    public DateTimeOffset? LastPlayed { get; init; }

    /// <summary>Played inside the cold-after window, or never played at all.</summary>
    public bool IsHot { get; init; }

    /// <summary>The drive it stands on; <c>null</c> when it stands on the home drive.</summary>
    public string Where { get; init; }

    /// <summary>
    /// True only for a game standing in a library on a non-home map drive; stored and home-drive
    /// games leave it false.
    /// </summary>
    public bool InPlace { get; init; }

    /// <summary>The drive the user pinned it to, or <c>null</c> when it is free to move.</summary>
    public string Pin { get; init; }

    /// <summary>Hydra left it alone — the manifest marks it as not managed.</summary>
    public bool LeftAlone { get; init; }

    public string Launcher { get; init; } = string.Empty;

    /// <summary>
    /// Empty when the manifest gives no block reason.
    /// </summary>
    public string Blocked { get; init; } = string.Empty;

    /// <summary>Filed by Hydra — a copy sits on its scratch drive.</summary>
    public bool IsStored { get; init; }

    /// <summary>The stored copy is NTFS-compressed — its install is smaller than <see cref="GB"/>.</summary>
    public bool IsCompressed { get; init; }

    /// <summary>
    /// What the stored copy actually occupies, gigabytes — its true compressed size when compressed, <see cref="GB"/> otherwise.
    /// </summary>
    public double OnDiskGB { get; init; }
}

/// <summary>
/// The Tank page's whole picture: where space stands on every ready drive, which drive is home, and every
/// manifest game with the drive it stands on. It is never null — the Tank page must render before
/// its first scan has run, so <see cref="Empty"/> stands in until a scan has been folded in.
/// </summary>
/// <param name="Home">The home drive as the capacity report found it; <c>null</c> when the report names none.</param>
/// <param name="Heads">
/// The other drives on the map: every drive the capacity report evaluated, plus ready Steam library drives and drives
/// holding a launcher library that the report left out.
/// </param>
/// <param name="Games">Every manifest game that stands on a drive the map shows.</param>
/// <param name="Elsewhere">How many manifest games stand off the map.</param>
/// <param name="ColdAfterDays">The cold window the Recompute preview uses to draw the hot line on the bars.</param>
public sealed record TankSnapshot(
    TankZone Home,
    IReadOnlyList<TankZone> Heads,
    IReadOnlyList<TankGame> Games,
    int Elsewhere,
    int ColdAfterDays
)
{
    /// <summary>The picture before the first scan has been folded in: no drives, no games, a 30-day cold window.</summary>
    public static TankSnapshot Empty { get; } = new(null!, Array.Empty<TankZone>(), Array.Empty<TankGame>(), 0, 30);
}

/// <summary>
/// Folds one scan of the world into the picture the Tank page draws. The scan answers where every drive stands; the
/// manifest answers which drive each game is on; this joins them.
/// </summary>
public static class TankSnapshotBuilder
{
    /// <summary>
    /// Binary gigabytes, so drive figures read a little lower than decimal-labelled capacities.
    /// </summary>
    private const double BytesPerGB = 1024.0 * 1024.0 * 1024.0;

    /// <summary>
    /// Builds the picture. <paramref name="kindOf"/> answers a drive's interface class by its root
    /// and is consulted only for Steam library drives the capacity report leaves out — <see cref="DriveCapacity.Kind"/> already speaks
    /// for the evaluated drives.
    /// </summary>
    /// <param name="orphans">
    /// The orphan folders the scan found, which the Tank page joins onto the evaluated drives as a byte figure and a count.
    /// </param>
    public static TankSnapshot Build(HydraConfig config, HydraManifest manifest, SpaceCapacity capacity, Func<string, DriveKind>? kindOf = null, IReadOnlyList<OrphanFolder>? orphans = null)
    {
        // Hotness compares against UTC now, so the cold window is counted in whole days from this
        // instant.
        var now = DateTimeOffset.UtcNow;
        var home = capacity.Home;
        var leftovers = orphans ?? Array.Empty<OrphanFolder>();

        // The drives the capacity report evaluated, each with the orphan folders that sit on it.
        var heads = capacity.Included.Select(drive =>
        {
            // Orphans are matched by drive key ignoring case; a drive with none gets zero
            // gigabytes and a count of zero.
            var orphansHere = leftovers.Where(orphan => string.Equals(orphan.DriveKey, drive.DriveKey, StringComparison.OrdinalIgnoreCase));
            return new TankZone(
                drive.DriveKey, drive.Kind == DriveKind.Unknown ? string.Empty : DriveProfile.DescribeKind(drive.Kind),
                         IsHome: false, FreeGB: drive.RawFreeBytes / BytesPerGB,
                         KeepGB: drive.ReserveBytes / BytesPerGB, OtherGB: drive.OtherUsedBytes / BytesPerGB, TotalGB: drive.TotalBytes / BytesPerGB)
            {
                HomeFor = drive.Launchers,
                OrphanGB = orphansHere.Sum(orphan => orphan.Bytes) / BytesPerGB,
                OrphanCount = orphansHere.Count()
            };
        }).ToList();

        // Drive keys compare case-insensitively throughout, matching how Windows drive letters
        // behave.
        var mapKeys = new HashSet<string>(heads.Select(head => head.Key), StringComparer.OrdinalIgnoreCase);
        var homeKey = config.HomeDriveKey;

        // Ready Steam library drives the capacity report left out.
        foreach (var libraryKey in config.SteamLibraries.Select(DriveRules.NormalizeDriveKey).Where(key => key.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The home drive and drives the report already evaluated are skipped, so no drive gets
            // two zones.
            if (string.Equals(libraryKey, homeKey, StringComparison.OrdinalIgnoreCase) || mapKeys.Contains(libraryKey))
            {
                continue;
            }

            // Only a ready drive.
            try
            {
                // DriveInfo wants a root with a trailing separator, so one is appended to the
                // normalized key.
                var info = new DriveInfo(libraryKey + Path.DirectorySeparatorChar);
                if (!info.IsReady)
                {
                    continue;
                }

                // The interface class is asked for only here; without kindOf the zone carries an
                // empty kind label.
                var kind = kindOf?.Invoke(libraryKey) ?? DriveKind.Unknown;
                heads.Add(new TankZone(
                    libraryKey, kind == DriveKind.Unknown ? string.Empty : DriveProfile.DescribeKind(kind),
                            IsHome: false, FreeGB: info.AvailableFreeSpace / BytesPerGB, KeepGB: 0, OtherGB: 0,
                            TotalGB: info.TotalSize / BytesPerGB)
                { IsIncluded = false });
                // Adding the key here keeps the launcher-library pass below from adding the same
                // drive again.
                mapKeys.Add(libraryKey);
            }
            catch
            {
                // an uninspectable drive is not a candidate this launch
            }
        }

        // Drives the scan found a launcher library on that are not on the map yet.
        foreach (var observed in capacity.Homes)
        {
            // The home drive is matched by reference here, so a home entry the report returned as
            // a different object would still be skipped only if its key is already on the map.
            if (!ReferenceEquals(observed, home) && !mapKeys.Contains(observed.DriveKey))
            {
                heads.Add(new TankZone(
                    observed.DriveKey, observed.Kind == DriveKind.Unknown ? string.Empty : DriveProfile.DescribeKind(observed.Kind),
                        IsHome: false, FreeGB: observed.RawFreeBytes / BytesPerGB, KeepGB: 0, OtherGB: 0,
                        TotalGB: observed.TotalBytes / BytesPerGB)
                { IsIncluded = false, HomeFor = observed.Launchers });
                mapKeys.Add(observed.DriveKey);
            }
        }

        // Each game, by where it stands now: a stored game on its scratch drive, a game on the home drive, or one in a
        // library the map shows. Anything else counts as off the map.
        var hotBefore = now.AddDays(-config.Placement.ColdAfterDays);
        var games = new List<TankGame>();
        var elsewhere = 0;
        var homeGamesGB = 0.0; // the gigabytes of the games standing on the home drive
        foreach (var game in manifest.Games)
        {
            // Sizes divide by 1024³, so a game of 53,687,091,200 bytes reads as 50 GB.
            var gigabytes = game.SizeDistribution.TotalBytes / BytesPerGB;
            var stored = game.Status == GameStatus.Stored;
            // The recorded path is normalized to a drive key so it compares against the home key
            // and map keys in the same form.
            var recordedKey = DriveRules.NormalizeDriveKey(game.VirtualPath);

            string? where;
            bool inPlace = false;

            // A stored game is placed by its scratch drive, not its recorded path, so this branch
            // must run before the home and library checks.
            if (stored) // filed
            {
                var scratch = game.StoredDriveKey ?? string.Empty;
                // A null scratch key becomes an empty string, which the map never holds because
                // empty keys are filtered out of the library list.
                if (!mapKeys.Contains(scratch))
                {
                    // Scratch unmounted → not on map.
                    elsewhere++;
                    continue;
                }

                where = scratch;
            }
            else if (string.Equals(recordedKey, homeKey, StringComparison.OrdinalIgnoreCase))
            {
                // Home drive.
                where = null;
                // Only home-drive games feed the home zone's OtherGB; stored and in-place games
                // never count here.
                homeGamesGB += gigabytes;
            }
            else if (mapKeys.Contains(recordedKey))
            {
                // In the library its launcher installed into.
                where = recordedKey;
                inPlace = true;
            }
            else
            {
                // Off the map.
                elsewhere++;
                continue;
            }

            // A game with no override leaves gameOverride null, and the Pin below comes out null.
            config.PerGameOverrides.TryGetValue(game.Name, out var gameOverride);
            games.Add(new TankGame
            {
                Name = game.Name,
                VirtualPath = game.VirtualPath,
                GB = gigabytes,
                LastPlayed = game.LastPlayed,
                IsHot = game.LastPlayed is not { } playedAt || playedAt >= hotBefore,
                Where = where,
                InPlace = inPlace,
                Pin = string.IsNullOrWhiteSpace(gameOverride?.PreferredDrive) ? null : DriveRules.NormalizeDriveKey(gameOverride.PreferredDrive),
                LeftAlone = game.Managed is false,
                IsStored = stored,
                IsCompressed = stored && game.Compressed,
                OnDiskGB = stored && game.Compressed && game.CompressedBytes > 0 ? game.CompressedBytes / BytesPerGB : gigabytes,
                Launcher = LauncherName(game.Platform),
                Blocked = game.Blocked ?? string.Empty
            });
        }

        TankZone? homeZone = null;
        
        // The home zone's OtherGB is what the home drive holds beyond free space and home-standing
        // games, e.g. 931 GB total, 200 GB free, 400 GB of games gives 331 GB; Math.Max floors it
        // at zero when game sizes outrun the used space.
        if (home != null )
        {
            var homeTotalGB = home.TotalBytes / BytesPerGB;
            var freeGB = home.RawFreeBytes / BytesPerGB;
            homeZone = new TankZone(
                        home.DriveKey, home.Kind == DriveKind.Unknown ? string.Empty : DriveProfile.DescribeKind(home.Kind),
                        IsHome: true, FreeGB: freeGB, KeepGB: 0, OtherGB: Math.Max(0, homeTotalGB - freeGB - homeGamesGB), TotalGB: homeTotalGB)
            { HomeFor = home.Launchers };
        }

        // Heads come in order: evaluated drives first, then ready Steam library drives, then other
        // launcher-library drives.
        return new TankSnapshot(homeZone, heads, games, elsewhere, config.Placement.ColdAfterDays);
    }

    /// <summary>The launcher name a game platform code reads as; an unknown code stays as it is.</summary>
    private static string LauncherName(string platform) => platform switch
    {
        "Steam" => "Steam",
        "EpicGames" => "Epic Games",
        "UbisoftConnect" => "Ubisoft Connect",
        "EAApp" => "EA app",
        "GOGGalaxy" => "GOG Galaxy",
        "XboxPC" => "Xbox PC",
        "" => string.Empty,
        null => string.Empty,
        _ => platform
    };
}
