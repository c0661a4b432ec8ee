using ValdeRio.Engine;
using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// The drives the managed launchers install onto, so Settings and the launcher picker can say
/// which drives are kept clear for downloads rather than used to store games.
/// </summary>
public static class HomeDrives
{
    /// <summary>The home drives, from the configuration and where the manifest's games are installed.</summary>
    public static IReadOnlyList<HomeDrive> Derive(HydraConfig config, IReadOnlyList<ManifestGameEntry> games) =>
        DeriveFrom(config, games.Select(game => (game.Platform ?? string.Empty, game.VirtualPath)).ToList());

    /// <summary>
    /// Each managed launcher's home drive: the folder configured for it, else for Steam the home
    /// library, else the drive most of its installs are on (as Settings offers it). With no
    /// launcher chosen yet, Steam is the one managed.
    /// </summary>
    public static IReadOnlyList<HomeDrive> DeriveFrom(HydraConfig config, IReadOnlyList<(string Platform, string Path)> installs) =>
        SpaceManager.LaunchersByDrive(config, installs)
            .Select(drive => new HomeDrive(drive.Key, string.Join(" and ", drive.Value),
                config.Drives.Any(target => string.Equals(target.DriveKey, drive.Key, StringComparison.OrdinalIgnoreCase))))
            .ToList();

    /// <summary>The home drives in <paramref name="after"/> that were not home drives in <paramref name="before"/>.</summary>
    public static IReadOnlyList<HomeDrive> Added(IReadOnlyList<HomeDrive> before, IReadOnlyList<HomeDrive> after) =>
        after.Where(drive => !before.Any(known => string.Equals(known.DriveKey, drive.DriveKey, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>A launcher's <c>GamePlatform</c> name as people read it; an unknown name stays as it is.</summary>
    public static string FriendlyName(string launcher) => SpaceManager.InWords(launcher);
}
