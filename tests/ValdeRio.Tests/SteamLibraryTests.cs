/*
 * Tests Steam library discovery, appmanifest parsing, the preview and tank snapshot, and drive
 * capacity, all on two fake libraries in a temp folder. The constructor writes two readable
 * manifests and one truncated manifest into the first library, and two into the second, one of
 * them without a game folder. It also writes a libraryfolders.vdf in the first library that lists
 * both libraries. Each test builds its engine through EngineAsync, which first applies a change to
 * a default config.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;
using ValdeRio.Engine.Models;
using ValdeRio.UI.ViewModels;
using Xunit;

namespace ValdeRio.Tests;

/// <summary>Two Steam libraries laid out in a temp folder, read through the engine as the program registers it.</summary>
public sealed class SteamLibraryTests : IDisposable
{
    /// <summary>
    /// These Unix seconds are used as a LastPlayed old enough that Cold Game is drawn as cold, and
    /// they are compared again after parsing.
    /// </summary>
    private const long Played2020 = 1577836800;
    private readonly string _root = Directory.CreateTempSubdirectory("valderio-steam-").FullName;

    private string Lib1 => Path.Combine(_root, "Steam");
    private string Lib2 => Path.Combine(_root, "Library2");
    /// <summary>
    /// Each access creates the Games folder, so it exists but has no steamapps inside.
    /// </summary>
    private string NotALibrary => Directory.CreateDirectory(Path.Combine(_root, "Games")).FullName;

    public SteamLibraryTests()
    {
        // The name is written with VDF-escaped quotes, which the parser must turn back into plain
        // quotes; a play one day ago makes the game hot.
        App(Lib1, "10", "The \\\"Hot\\\" Game", DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds());
        App(Lib1, "20", "Cold Game", Played2020);
        // A manifest cut off inside its first value, which reading has to skip.
        File.WriteAllText(Path.Combine(Lib1, "steamapps", "appmanifest_30.acf"), "\"AppState\" { \"appid\" \"30");
        App(Lib2, "40", "Never Played", 0);
        // The manifest exists, but its Dir50 folder is never created.
        App(Lib2, "50", "Folder Gone", 0, folder: false);
        // Steam lists its own folder too, and each library as a block with its path.
        File.WriteAllText(Path.Combine(Lib1, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Lib1}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{Lib2}\"\n\t\t\"apps\"\n\t\t{{\n\t\t\t\"40\"\t\t\"4000\"\n\t\t}}\n\t}}\n}}\n");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The install folder is Dir plus the id, and SizeOnDisk is the id followed by three zeros; for
    /// example, id 20 gives 20000.
    /// </summary>
    private static void App(string library, string id, string name, long lastPlayed, bool folder = true)
    {
        var steamapps = Directory.CreateDirectory(Path.Combine(library, "steamapps")).FullName;
        if (folder)
        {
            Directory.CreateDirectory(Path.Combine(steamapps, "common", "Dir" + id));
        }

        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"Dir{id}\"\n\t\"LastPlayed\"\t\t\"{lastPlayed}\"\n\t\"SizeOnDisk\"\t\t\"{id}000\"\n}}\n");
    }

    /// <summary>
    /// The provider is returned to the caller, who disposes it. The config is saved and loaded, and
    /// then the manifest is loaded, before any service is used.
    /// </summary>
    private async Task<ServiceProvider> EngineAsync(Action<HydraConfig> setUp)
    {
        var engine = new ServiceCollection()
            .AddValdeRioEngine(configPath: Path.Combine(_root, "config.json"), logPath: Path.Combine(_root, "log.txt"), manifestPath: Path.Combine(_root, "manifest.json"))
            .BuildServiceProvider();
        var config = HydraConfig.CreateDefault();
        setUp(config);
        await engine.GetRequiredService<IConfigService>().SaveAsync(config);
        await engine.GetRequiredService<IConfigService>().LoadAsync();
        await engine.GetRequiredService<IHydraManifestService>().LoadAsync();
        return engine;
    }

    [Fact]
    public async Task Libraries_are_detected_described_and_read_into_states()
    {
        // The configuration names the first library twice and a folder that is no library.
        using var engine = await EngineAsync(config => config.SteamLibraries = [Lib1 + Path.DirectorySeparatorChar, NotALibrary, Lib1]);
        var steam = engine.GetRequiredService<ISteamLibraryLocator>();

        var libraries = await steam.DetectAsync();

        // The duplicate entry with a trailing separator collapses into Lib1, NotALibrary is
        // dropped, and Lib2 is found only through libraryfolders.vdf.
        Assert.Equal([Lib1, Lib2], libraries.Select(library => library.Path));
        // GameCount counts manifest files: three in Lib1 including the truncated one, and two in
        // Lib2 including the one whose folder is gone.
        Assert.Equal([3, 2], libraries.Select(library => library.GameCount));
        // Describe also accepts a path inside a library, such as its steamapps folder, and gives
        // back the library root.
        Assert.Equal(Lib1, steam.Describe(Path.Combine(Lib1, "steamapps"))?.Path);
        Assert.Null(steam.Describe(NotALibrary));

        // The broken manifest is skipped and the rest are read whole.
        var states = SteamAppManifest.ReadAll(Lib1).Concat(SteamAppManifest.ReadAll(Lib2)).OrderBy(state => state.AppId).ToList();
        Assert.Equal(["10", "20", "40", "50"], states.Select(state => state.AppId));
        Assert.Equal("The \"Hot\" Game", states[0].Name);
        // Game 20's install dir, size and LastPlayed come back exactly as App wrote them.
        Assert.Equal(("Dir20", 20000L, DateTimeOffset.FromUnixTimeSeconds(Played2020)), (states[1].InstallDir, states[1].SizeOnDisk, states[1].LastPlayed!.Value));
        // A LastPlayed of 0 is read as null.
        Assert.Null(states[2].LastPlayed);
    }

    [Fact]
    public async Task Preview_and_snapshot_draw_the_zones_and_games()
    {
        // Lib1 is the only listed library and Lib2 the default path, so detection has to find Lib2
        // on its own.
        using var engine = await EngineAsync(config => (config.SteamLibraries, config.SteamLibraryPath) = ([Lib1], Lib2));
        var profiler = engine.GetRequiredService<IDriveProfiler>();

        var preview = await TankPreview.BuildAsync(engine.GetRequiredService<ISteamLibraryLocator>(), profiler, CancellationToken.None);

        // The configured home is the default library; the game whose folder is gone is left out.
        Assert.Equal((Lib2, 3, 2), (preview!.Config.SteamLibraryPath, preview.GameCount, preview.LibraryCount));

        // A second drive on the map with a game stored there and one in a library there, and a game stored on an unplugged drive.
        var capacity = new SpaceCapacity([.. preview.Capacity.Drives, preview.Capacity.Home! with { DriveKey = "D:", IsHome = false }], 0);
        preview.Manifest.Games.AddRange([
            new() { Name = "Stored", VirtualPath = Path.Combine(Lib1, "S"), Status = GameStatus.Stored, StoredDriveKey = "D:" },
            new() { Name = "In place", VirtualPath = @"D:\SteamLibrary\steamapps\common\P" },
            new() { Name = "Unplugged", VirtualPath = Path.Combine(Lib1, "U"), Status = GameStatus.Stored, StoredDriveKey = "E:" }]);

        // The drive profiler's Classify is passed in to decide which drive each game is drawn on.
        var tank = TankSnapshotBuilder.Build(preview.Config, preview.Manifest, capacity, profiler.Classify);

        Assert.Equal(DriveRules.NormalizeDriveKey(Lib2), tank.Home.Key);
        Assert.True(tank.Home.FreeGB > 0);
        // Only D: is a drive on the map, so it is the only head zone; the game stored on E:, which
        // is not on the map, is counted in Elsewhere.
        Assert.Equal(["D:"], tank.Heads.Select(zone => zone.Key));
        Assert.Equal(1, tank.Elsewhere);
        // Each label reads name, heat, zone or home, then stored or in place. Never Played, with
        // no LastPlayed, is drawn as hot. The game whose path starts with D: is in place there,
        // and ordinal ordering makes the comparison independent of culture.
        Assert.Equal(
            ["Cold Game cold home", "In place hot D: in place", "Never Played hot home", "Stored hot D: stored", "The \"Hot\" Game hot home"],
            tank.Games.Select(game => $"{game.Name} {(game.IsHot ? "hot" : "cold")} {game.Where ?? "home"}{(game.IsStored ? " stored" : game.InPlace ? " in place" : "")}").Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// 3L &lt;&lt; 29 bytes is 1.5 GB stored on the drive, so a 2 GB limit leaves 0.5 GB, which is
    /// 512 MB. An expected value of -1 means the drive's free bytes minus its reserve.
    /// </summary>
    [Theory]
    [InlineData(1, 0, -1)]         // no limit: all that is free beyond the reserve
    [InlineData(1, 2, 512)]        // a 2 GB limit with 1.5 GB stored there leaves 512 MB
    [InlineData(1L << 30, 0, 0)]   // a reserve larger than the drive leaves nothing
    public async Task Capacity_keeps_the_reserve_and_the_limit(long minimumFreeGB, long maxUsageGB, long expectedMB)
    {
        // The target folder sits under _root, so it shares this drive key with the stored game.
        var key = DriveRules.NormalizeDriveKey(_root);
        using var engine = await EngineAsync(config =>
        {
            config.DriveRules.MinimumFreeGB = minimumFreeGB;
            config.Drives = [new DriveTarget { Path = Path.Combine(_root, "ValdeRio"), MaxUsageGB = maxUsageGB }];
        });
        await engine.GetRequiredService<IHydraManifestService>().ChangeAsync(manifest => manifest.Games.Add(new ManifestGameEntry
        {
            Name = "Stored", VirtualPath = Path.Combine(Lib1, "S"), Status = GameStatus.Stored, StoredDriveKey = key,
            SizeDistribution = SizeDistribution.WholeOn(key, 3L << 29),
        }), CancellationToken.None);

        var capacity = engine.GetRequiredService<ISpaceManager>().GetCapacity();

        // The one configured drive is the only included drive.
        var drive = Assert.Single(capacity.Included);
        // The reserve is MinimumFreeGB turned into bytes by shifting left 30 places.
        Assert.Equal(minimumFreeGB << 30, drive.ReserveBytes);
        Assert.Equal(expectedMB < 0 ? drive.FreeBytes - drive.ReserveBytes : expectedMB << 20, drive.UsableBytes);
        Assert.Equal(drive.UsableBytes, capacity.UsableTotal);
    }
}
