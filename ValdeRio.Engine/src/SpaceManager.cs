using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;

namespace ValdeRio.Engine;

/// <summary>
/// The capacity report: the home drive, the included drives with their reserve and limit, and the
/// drives launchers install onto. It is asked for every few seconds on the UI thread, so it reads
/// the sizes the volumes report and what the manifest records, and never walks a folder.
/// </summary>
public sealed class SpaceManager(IConfigService config, IHydraManifestService manifest, IDriveProfiler profiler) : ISpaceManager
{
    /// <summary>One gibibyte, as the configuration counts reserves and limits.</summary>
    internal const long BytesPerGB = 1024L * 1024L * 1024L;

    public SpaceCapacity GetCapacity()
    {
        var current = config.Current;
        IReadOnlyList<ManifestGameEntry> games;
        try
        {
            games = manifest.Current.Games;
        }
        catch (InvalidOperationException)
        {
            // No manifest loaded yet: no game accounts for any bytes.
            games = [];
        }

        var launchers = LaunchersByDrive(current);
        var drives = new List<DriveCapacity>();
        if (Measure(current.HomeDriveKey, current.SteamLibraryPath, isHome: true, reserve: 0, limit: 0, games, launchers) is { } home)
        {
            drives.Add(home);
        }

        foreach (var target in current.Drives)
        {
            var key = target.DriveKey;
            if (key.Length == 0
                || current.DriveRules.ExcludeDrives.Any(excluded => string.Equals(DriveRules.NormalizeDriveKey(excluded), key, StringComparison.OrdinalIgnoreCase))
                || drives.Any(known => string.Equals(known.DriveKey, key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (Measure(key, target.Path, isHome: false, current.DriveRules.MinimumFreeGB * BytesPerGB, target.MaxUsageGB * BytesPerGB, games, launchers) is { } drive)
            {
                drives.Add(drive);
            }
        }

        var others = launchers.Keys
            .Where(key => !drives.Any(known => string.Equals(known.DriveKey, key, StringComparison.OrdinalIgnoreCase)))
            .Select(key => Measure(key, key, isHome: false, reserve: 0, limit: 0, games, launchers))
            .OfType<DriveCapacity>()
            .ToList();

        return new SpaceCapacity(drives, drives.Where(drive => !drive.IsHome).Sum(drive => drive.UsableBytes)) { OtherHomes = others };
    }

    /// <summary>
    /// One drive, or null when it is not ready. Usable space is what is free beyond the reserve,
    /// and no more than the limit (0 = none) leaves after the games already stored there.
    /// </summary>
    private DriveCapacity? Measure(string key, string path, bool isHome, long reserve, long limit, IReadOnlyList<ManifestGameEntry> games, Dictionary<string, List<string>> launchers)
    {
        if (key.Length == 0)
        {
            return null;
        }

        try
        {
            var info = new DriveInfo(key);
            if (!info.IsReady)
            {
                return null;
            }

            var free = info.AvailableFreeSpace;
            var spare = Math.Max(0L, free - reserve);
            var stored = games.Where(game => game.Status == GameStatus.Stored && Same(game.StoredDriveKey, key)).Sum(game => game.SizeDistribution.TotalBytes);
            // A game stands where its bytes are: a stored one on its drive, any other where its launcher looks.
            var onDrive = games.Where(game => Same(game.Status == GameStatus.Stored ? game.StoredDriveKey : DriveRules.NormalizeDriveKey(game.VirtualPath), key))
                .Sum(game => game.SizeDistribution.TotalBytes);
            return new DriveCapacity(
                DriveKey: key,
                Path: path,
                OptimalBytesPerSec: 0,
                SequentialBytesPerSec: 0,
                FreeBytes: free,
                UsableBytes: limit > 0 ? Math.Min(spare, Math.Max(0L, limit - stored)) : spare,
                ReserveBytes: reserve,
                SpareBytes: spare,
                TotalBytes: info.TotalSize,
                IsHome: isHome,
                Kind: profiler.Classify(key),
                Benchmarked: false,
                Notes: string.Empty)
            {
                OtherUsedBytes = Math.Max(0L, info.TotalSize - free - onDrive),
                Launchers = launchers.TryGetValue(key, out var names) ? string.Join(" and ", names) : string.Empty,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // A drive can vanish between the ready check and the reads; it is left out this time.
            return null;
        }
    }

    /// <summary>
    /// Where each managed launcher installs, by drive: its configured folder, for Steam else the
    /// home library, else the drive most of its <paramref name="installs"/> are on. With no
    /// launcher chosen yet, Steam is the one managed, as Settings shows it.
    /// </summary>
    public static Dictionary<string, List<string>> LaunchersByDrive(HydraConfig config, IReadOnlyList<(string Platform, string Path)>? installs = null)
    {
        var byDrive = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var managed = config.EnabledPlatforms.Length > 0 ? config.EnabledPlatforms : [nameof(GamePlatform.Steam)];
        foreach (var launcher in managed.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var folder = config.LauncherHomes.GetValueOrDefault(launcher);
            if (string.IsNullOrWhiteSpace(folder) && string.Equals(launcher, nameof(GamePlatform.Steam), StringComparison.OrdinalIgnoreCase))
            {
                folder = config.SteamLibraryPath;
            }

            var key = string.IsNullOrWhiteSpace(folder)
                ? (installs ?? [])
                    .Where(install => string.Equals(install.Platform, launcher, StringComparison.OrdinalIgnoreCase))
                    .Select(install => DriveRules.NormalizeDriveKey(install.Path))
                    .Where(drive => drive.Length > 0)
                    .GroupBy(drive => drive, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(onDrive => onDrive.Count())
                    .Select(onDrive => onDrive.Key)
                    .FirstOrDefault()
                : DriveRules.NormalizeDriveKey(folder);
            if (!string.IsNullOrEmpty(key))
            {
                (byDrive.TryGetValue(key, out var names) ? names : byDrive[key] = []).Add(InWords(launcher));
            }
        }

        return byDrive;
    }

    /// <summary>A launcher's <c>GamePlatform</c> name as people read it; an unknown name stays as it is.</summary>
    public static string InWords(string launcher) => launcher switch
    {
        "EpicGames" => "Epic Games",
        "UbisoftConnect" => "Ubisoft Connect",
        "EAApp" => "EA app",
        "GOGGalaxy" => "GOG Galaxy",
        "XboxPC" => "Xbox PC",
        _ => launcher,
    };

    private static bool Same(string? key, string other) => string.Equals(key, other, StringComparison.OrdinalIgnoreCase);
}
