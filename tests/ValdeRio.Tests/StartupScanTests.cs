/*
 * Tests the startup scan service on a temp folder that holds a Steam home library, a second
 * library and a storage folder, using the real engine registration. An install is faked as a game
 * folder plus an appmanifest file. Scans record installs in the manifest and raise questions about
 * new home installs or installs in other libraries. Other tests store games in the storage folder
 * with GameMover and then check how leftover folders are found and purged, and how stored games
 * are brought home with progress updates and room checks. The question handlers are attached in
 * the constructor, before any test scans, so every question raised is collected.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using Xunit;

namespace ValdeRio.Tests;

public sealed class StartupScanTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valderio-scan-").FullName;
    private readonly ServiceProvider _services;
    /// <summary>
    /// Every NewInstallsDetected and OtherLibraryInstallsDetected argument is collected in the
    /// order it is raised, so the tests can count how often a question came up.
    /// </summary>
    private readonly List<NewInstallsDetectedEventArgs> _asked = [];
    private readonly List<OtherLibraryInstallsDetectedEventArgs> _askedOther = [];

    public StartupScanTests()
    {
        _services = new ServiceCollection()
            .AddValdeRioEngine(At("config.json"), At("ValdeRio.log"), At("manifest.json"))
            .BuildServiceProvider();
        Scan.NewInstallsDetected += (_, args) => _asked.Add(args);
        Scan.OtherLibraryInstallsDetected += (_, args) => _askedOther.Add(args);
    }

    public void Dispose()
    {
        // The provider is disposed before its folder is deleted.
        _services.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private string At(string name) => Path.Combine(_dir, name);

    private IStartupScanService Scan => _services.GetRequiredService<IStartupScanService>();

    private IHydraManifestService Manifest => _services.GetRequiredService<IHydraManifestService>();

    private IConfigService Config => _services.GetRequiredService<IConfigService>();

    /// <summary>
    /// Single throws if the manifest has no game of that name or more than one, so a duplicated
    /// record also fails the test.
    /// </summary>
    private ManifestGameEntry Game(string name) => Manifest.Current.Games.Single(game => game.Name == name);

    /// <summary>A Steam library "home" and one "other", a drive target "store", and the loaded services.</summary>
    private async Task SetUpAsync(bool convertExisting = false)
    {
        // Steam is the only platform and home is the default library, both libraries are listed,
        // and store is the only drive. MinimumFreeGB is 0 so that no free-space reserve blocks
        // stores in the temp folder. The config is saved and loaded back before the manifest
        // loads.
        var config = HydraConfig.CreateDefault();
        config.SetupCompleted = true;
        config.EnabledPlatforms = ["Steam"];
        config.SteamLibraryPath = At("home");
        config.SteamLibraries = [At("home"), At("other")];
        config.Drives = [new DriveTarget { Path = At("store") }];
        config.ConvertExisting = convertExisting;
        config.DriveRules.MinimumFreeGB = 0;
        // The store folder has to exist before the mover targets it.
        Directory.CreateDirectory(At("store"));
        await Config.SaveAsync(config);
        await Config.LoadAsync();
        await Manifest.LoadAsync();
    }

    /// <summary>
    /// game.bin holds "hello world", 11 bytes, which matches the default sizeOnDisk. Calling this
    /// again for the same appId rewrites the appmanifest, so the next scan sees the new size and
    /// LastPlayed.
    /// </summary>
    private void Install(string library, string appId, string name, long sizeOnDisk = 11, long lastPlayed = 0)
    {
        var steamapps = Path.Combine(At(library), "steamapps");
        Directory.CreateDirectory(Path.Combine(steamapps, "common", name));
        File.WriteAllText(Path.Combine(steamapps, "common", name, "game.bin"), "hello world");
        // The $$ raw string keeps single braces as literal VDF text, and only {{...}} is
        // interpolated.
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{appId}.acf"), $$"""
            "AppState"
            {
                "appid"        "{{appId}}"
                "name"         "{{name}}"
                "installdir"   "{{name}}"
                "SizeOnDisk"   "{{sizeOnDisk}}"
                "LastPlayed"   "{{lastPlayed}}"
            }
            """);
    }

    private async Task StoreAsync(string name)
    {
        var mover = _services.GetRequiredService<GameMover>();
        Assert.True(await mover.StoreAsync(Game(name), new DriveTarget { Path = At("store") }, default));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_new_home_game_is_recorded_and_asked_about_unless_converting_existing(bool convertExisting)
    {
        await SetUpAsync(convertExisting);
        Install("home", "10", "Foo");
        await Scan.ScanAsync(default);

        var foo = Game("Foo");
        // SizeOnDisk 11 becomes the recorded total, and LastPlayed 0 is recorded as null.
        Assert.Equal(("10", "Steam", 11L, null), (foo.AppId, foo.Platform, foo.SizeDistribution.TotalBytes, foo.LastPlayed));
        Assert.Equal(GameStatus.Managed, foo.Status);
        // With ConvertExisting on, a new home install raises no question; without it, exactly one
        // question is raised.
        Assert.Equal(convertExisting ? 0 : 1, _asked.Count);
        Assert.Empty(_askedOther);
        if (!convertExisting)
        {
            // The question lists the install under the VirtualPath the manifest recorded for it.
            Assert.Equal([foo.VirtualPath], _asked[0].Installs.Select(install => install.Path));
        }

        // A known game is refreshed, not added again.
        Install("home", "10", "Foo", sizeOnDisk: 22, lastPlayed: 1_700_000_000);
        await Scan.ScanAsync(default);
        foo = Game("Foo");
        // The second scan updates the existing entry: the size becomes 22 and the Unix seconds
        // become a DateTimeOffset.
        Assert.Equal((22L, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)), (foo.SizeDistribution.TotalBytes, foo.LastPlayed));
    }

    [Fact]
    public async Task Another_librarys_games_are_asked_about_until_an_answer_is_recorded()
    {
        await SetUpAsync();
        Install("other", "20", "Bar");
        Install("other", "30", "Baz");
        await Scan.ScanAsync(default);

        // Both installs in the second library come in one question that names only that library,
        // and they never raise the home-install question.
        var question = Assert.Single(_askedOther);
        Assert.Equal([At("other")], question.Libraries);
        Assert.Equal(["Bar", "Baz"], question.Installs.Select(install => install.Name).Order());
        Assert.Empty(_asked);

        // Not now records nothing: the question comes back.
        await Scan.ApplyOtherLibraryDecisionAsync(question.Installs, OtherLibraryDecision.Ignore);
        await Scan.ScanAsync(default);
        // Ignore records nothing, so the next scan asks again and the count reaches 2.
        Assert.Equal(2, _askedOther.Count);

        // Once Bar has a Leave answer and Baz an Always answer, the following scan asks nothing,
        // so the count stays at 2.
        await Scan.ApplyOtherLibraryDecisionAsync([question.Installs.Single(i => i.Name == "Bar")], OtherLibraryDecision.Leave);
        await Scan.ApplyOtherLibraryDecisionAsync([question.Installs.Single(i => i.Name == "Baz")], OtherLibraryDecision.Always);
        await Scan.ScanAsync(default);
        Assert.Equal(2, _askedOther.Count);
        Assert.Empty(_asked);
        // Leave is stored on the game and marks it as not managed.
        Assert.Equal((OtherLibraryDecision.Leave, false), (Game("Bar").OtherLibrary, Game("Bar").Managed));
        // Always is recorded on the game as Manage and also sets the config's placement policy for
        // other libraries to Manage.
        Assert.Equal(OtherLibraryDecision.Manage, Game("Baz").OtherLibrary);
        Assert.Equal(OtherLibraryPolicy.Manage, Config.Current.Placement.OtherLibraries);
    }

    [Fact]
    public async Task Leftover_folders_are_found_counted_and_purged_while_stored_games_stay()
    {
        await SetUpAsync();
        Install("home", "10", "Foo");
        await Scan.ScanAsync(default);
        await StoreAsync("Foo");
        // Foo's stored copy now sits in store as well; only Old, with a 5-byte file one level
        // down, and the empty folder Empty should count as leftovers.
        Directory.CreateDirectory(At("store/Old/sub"));
        File.WriteAllText(At("store/Old/sub/data.bin"), "12345");
        Directory.CreateDirectory(At("store/Empty"));

        var orphans = await Scan.FindOrphansAsync();
        // Bytes include nested files, so Old counts 5; Empty counts 0 and is flagged as empty.
        Assert.Equal([("Empty", 0L, true), ("Old", 5L, false)],
            orphans.Select(o => (Path.GetFileName(o.Path), o.Bytes, o.IsEmpty)).OrderBy(o => o.Item1));

        // Passing true only counts: the totals come back, but Old is still on disk afterwards.
        var counted = await Scan.PurgeOrphansAsync(true, default);
        Assert.Equal((2, 5L), (counted.Folders, counted.Bytes));
        Assert.True(Directory.Exists(At("store/Old")));

        var purged = await Scan.PurgeOrphansAsync(false, default);
        Assert.Equal("2 leftover folder(s) removed; 5 bytes came back.", purged.Describe());
        Assert.False(Directory.Exists(At("store/Old")) || Directory.Exists(At("store/Empty")));
        // Foo's file still reads through its home path, so the purge left the stored game alone.
        Assert.Equal("hello world", File.ReadAllText(At("home/steamapps/common/Foo/game.bin")));
        Assert.Empty(await Scan.FindOrphansAsync());
    }

    [Fact]
    public async Task A_leftover_with_read_only_files_is_purged_and_a_leftover_link_goes_alone_and_counts_nothing()
    {
        await SetUpAsync();
        Directory.CreateDirectory(At("store/Old"));
        File.WriteAllText(At("store/Old/data.bin"), "12345");
        // A read-only file inside a leftover must not stop it from being removed.
        File.SetAttributes(At("store/Old/data.bin"), FileAttributes.ReadOnly);
        Directory.CreateDirectory(At("elsewhere/Game"));
        File.WriteAllBytes(At("elsewhere/Game/game.bin"), new byte[4096]);
        // Link is a symbolic link in store that points to a folder outside it. The purge removes
        // the link itself, counts none of the 4096 bytes behind it, and leaves the target file
        // whole.
        Directory.CreateSymbolicLink(At("store/Link"), At("elsewhere/Game"));

        var purged = await Scan.PurgeOrphansAsync(false, default);

        // Two folders are counted, Old and Link, but only Old's 5 bytes are.
        Assert.Equal((2, 5L), (purged.Folders, purged.Bytes));
        Assert.Empty(Directory.EnumerateFileSystemEntries(At("store")));
        Assert.Equal(4096, new FileInfo(At("elsewhere/Game/game.bin")).Length);
    }

    [Fact]
    public async Task Bringing_everything_home_shows_each_game_in_the_progress_bar_then_hides_it()
    {
        await SetUpAsync();
        Install("home", "10", "Foo");
        Install("home", "20", "Bar");
        await Scan.ScanAsync(default);
        await StoreAsync("Foo");
        await StoreAsync("Bar");
        var updates = new List<ProgressUpdate>();
        // Subscribing after both stores means only the updates from RevertAllAsync are collected.
        _services.GetRequiredService<IStatusService>().ProgressChanged += (_, update) => updates.Add(update);

        await Scan.RevertAllAsync(default);

        // With two games the bar starts at 0, moves to 50 after the first game, and is then hidden
        // with no percent. Each of the first two updates names one of the games; their order is
        // not checked.
        Assert.Equal([(true, 0.0), (true, 50.0), (false, null)], updates.Select(update => (update.IsActive, update.Percent)));
        Assert.Equal(["Bar", "Foo"], updates.Take(2).Select(update => update.Detail).Order());
    }

    [Fact]
    public async Task Bringing_everything_home_skips_a_game_without_room_and_says_so()
    {
        await SetUpAsync();
        Install("home", "10", "Foo");
        Install("home", "20", "Huge");
        await Scan.ScanAsync(default);
        await StoreAsync("Foo");
        await StoreAsync("Huge");
        var huge = Game("Huge").VirtualPath;
        var homeKey = DriveRules.NormalizeDriveKey(huge);
        // Huge's recorded size is set to half of long.MaxValue on the home drive, so the home
        // drive can never have room to take it back.
        await Manifest.UpdateAsync(huge, game => game.SizeDistribution = SizeDistribution.WholeOn(homeKey, long.MaxValue / 2), default);

        var report = await Scan.RevertAllAsync(default);
        Assert.False(report.IsComplete);
        // The report counts games brought home out of those stored and names the shortfall and the
        // home drive key.
        Assert.StartsWith("1 of 2 games are home; Huge needs ", report.Describe());
        Assert.EndsWith($" more on {homeKey}", report.Describe());
        // Foo came home and is Managed again, while Huge stays Stored.
        Assert.Equal((GameStatus.Managed, GameStatus.Stored), (Game("Foo").Status, Game("Huge").Status));
        Assert.Equal("hello world", File.ReadAllText(At("home/steamapps/common/Foo/game.bin")));
        Assert.False(await Scan.RevertGameAsync(huge, default, true));

        // Once the recorded size matches the real 11 bytes, the next RevertAll only has Huge left,
        // so the report reads 1 of 1.
        await Manifest.UpdateAsync(huge, game => game.SizeDistribution = SizeDistribution.WholeOn(homeKey, 11), default);
        report = await Scan.RevertAllAsync(default);
        Assert.Equal((true, "1 of 1 game is home"), (report.IsComplete, report.Describe()));
        // A null LinkTarget shows the home path is a real folder again, and the store is now
        // empty.
        Assert.Null(new DirectoryInfo(huge).LinkTarget);
        Assert.Empty(Directory.EnumerateFileSystemEntries(At("store")));
    }
}
