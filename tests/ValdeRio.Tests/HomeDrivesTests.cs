/*
 * Checks how home drives are worked out from the config, and which ones are new after a change. A
 * launcher's home drive comes from its configured path or, when none is set, from the drive
 * holding most of its found games. Launchers on the same drive are joined into one entry with
 * their names. Added keeps only the entries whose drive was not home before.
 */
using ValdeRio.Engine.Models;
using ValdeRio.UI.ViewModels;
using Xunit;

namespace ValdeRio.Tests;

public sealed class HomeDrivesTests
{
    [Fact]
    public void Added_gives_only_the_drives_that_were_not_home_before()
    {
        var config = HydraConfig.CreateDefault();
        (config.EnabledPlatforms, config.SteamLibraryPath) = (["Steam"], @"C:\Steam");
        config.Drives = [new DriveTarget { Path = @"D:\ValdeRio" }];
        // Before the change, only one launcher is enabled, and its library is on C:.
        var before = HomeDrives.Derive(config, []);

        config.EnabledPlatforms = ["Steam", "EpicGames", "GOGGalaxy"];
        // The lower-case "c:" still ends up joined with the other launcher on C:.
        config.LauncherHomes["GOGGalaxy"] = @"c:\GOG Games";
        // Epic has no home set, so it is homed where most of its games are.
        var after = HomeDrives.DeriveFrom(config, [("EpicGames", @"E:\Epic\A"), ("EpicGames", @"D:\Epic\B"), ("EpicGames", @"D:\Epic\C")]);

        Assert.Equal([new HomeDrive("C:", "Steam and GOG Galaxy", false), new HomeDrive("D:", "Epic Games", true)], after);
        // C: was home before, so only the new D: entry is returned.
        Assert.Equal([new HomeDrive("D:", "Epic Games", true)], HomeDrives.Added(before, after));
    }
}
