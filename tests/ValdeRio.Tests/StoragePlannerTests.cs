/*
 * Tests the storage planner as the engine registration builds it. The license is replaced by Plan,
 * which is paid or free, and the space manager by Space, which reports whatever _drives holds at
 * each call. Start writes a config with C:\Steam as home and ValdeRio folders on D: and E:,
 * applies the test's changes, and loads the given games into the manifest. The tests check which
 * games move to which drive, which wait at home, and how the free plan keeps to one drive. They
 * also check answers for other libraries, questions about compressed games, and a real move on
 * temp folders.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

/// <summary>
/// The planner as the program joins it. Its rules run on drive keys "D:" (fastest) and "E:" with a
/// test capacity report, since on Linux every temp folder sits on one volume; a real move runs on temp
/// folders with that one volume as the included drive.
/// </summary>
public sealed class StoragePlannerTests : IDisposable
{
    private const long GB = 1L << 30;
    private readonly string _dir = Directory.CreateTempSubdirectory("valderio-plan-").FullName;
    /// <summary>
    /// Space reads this list on every call, so changing an entry after Start changes the capacity
    /// that later planning sees.
    /// </summary>
    private readonly List<DriveCapacity> _drives = [];
    private ServiceProvider? _services;

    public void Dispose()
    {
        _services?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<IStoragePlanningService> Start(Action<HydraConfig> setUp, bool paid = true, params ManifestGameEntry[] games)
    {
        _services = new ServiceCollection()
            .AddValdeRioEngine(Path.Combine(_dir, "config.json"), Path.Combine(_dir, "ValdeRio.log"), Path.Combine(_dir, "manifest.json"))
            .AddSingleton<ILicenseService>(new Plan(paid))
            .AddSingleton<ISpaceManager>(new Space(_drives))
            .BuildServiceProvider();
        var config = _services.GetRequiredService<IConfigService>();
        // Home, drives and reserve are set before setUp runs, so a test's setUp can override any
        // of them.
        var current = await config.LoadAsync();
        current.SteamLibraryPath = "C:\\Steam";
        current.Drives = [new DriveTarget { Path = "D:\\ValdeRio" }, new DriveTarget { Path = "E:\\ValdeRio" }];
        current.DriveRules.MinimumFreeGB = 0;
        setUp(current);
        await config.SaveAsync(current);
        // Loading again after the save makes the services read the changed config.
        await config.LoadAsync();
        var manifest = _services.GetRequiredService<IHydraManifestService>();
        await manifest.LoadAsync();
        // The games are added through a manifest change once the manifest has loaded.
        await manifest.ChangeAsync(m => m.Games.AddRange(games), default);
        return _services.GetRequiredService<IStoragePlanningService>();
    }

    /// <summary>
    /// Adds a drive under key whose non-zero byte figures all equal bytes, so its usable bytes are
    /// exactly the room given; tests later change UsableBytes with a with expression.
    /// </summary>
    private void Room(string key, long bytes) =>
        _drives.Add(new DriveCapacity(key, key, 0, 0, bytes, bytes, 0, bytes, bytes, false, DriveKind.Unknown, false, string.Empty));

    /// <summary>
    /// The game lives under C:\Steam with its whole size on storedOn, or on C: when storedOn is not
    /// given. It is Stored when storedOn is given and Managed otherwise, and daysAgo sets how long
    /// ago it was played.
    /// </summary>
    private static ManifestGameEntry Game(string name, int daysAgo, long gb, string? storedOn = null, bool managed = true) => new()
    {
        Name = name,
        VirtualPath = $"C:\\Steam\\steamapps\\common\\{name}",
        LastPlayed = DateTimeOffset.UtcNow.AddDays(-daysAgo),
        SizeDistribution = SizeDistribution.WholeOn(storedOn ?? "C:", gb * GB),
        Status = storedOn is null ? GameStatus.Managed : GameStatus.Stored,
        StoredDriveKey = storedOn,
        Managed = managed,
    };

    /// <summary>
    /// A 1 GB game played a day ago and moved to a path on G:, with the given answer for its other
    /// library; null means it was never asked about.
    /// </summary>
    private static ManifestGameEntry Elsewhere(string name, OtherLibraryDecision? answer)
    {
        var game = Game(name, 1, 1);
        (game.VirtualPath, game.OtherLibrary) = ($"G:\\Library\\{name}", answer);
        return game;
    }

    /// <summary>
    /// Each move becomes "Name&gt;Key", kept in plan order.
    /// </summary>
    private static string[] Moves(StoragePlan plan) => [.. plan.Moves.Select(move => $"{move.Name}>{move.TargetDriveKey}")];

    [Fact]
    public async Task Hot_goes_fast_cold_goes_slow_a_pin_wins_and_room_and_left_alone_games_are_kept()
    {
        Room("D:", 100 * GB);
        Room("E:", 40 * GB);
        var planner = await Start(config =>
        {
            config.ConvertExisting = true;
            // The pin is written in lower case, yet Pinned, a cold game, still moves to D:.
            config.PerGameOverrides["Pinned"] = new GameOverride { PreferredDrive = "d:" };
        }, paid: true,
            Game("Hot", 1, 10), Game("Cold", 90, 10), Game("Pinned", 90, 10),
            Game("HotStored", 1, 10, "D:"), Game("ColdOnFast", 90, 10, "D:"), Game("HotOnSlow", 2, 10, "E:"),
            Game("TooBig", 1, 85), Game("LeftAlone", 1, 10, "E:", managed: false), Game("ColdNoRoom", 90, 25),
            Elsewhere("NotAsked", null), Elsewhere("Answered", OtherLibraryDecision.Manage));

        var plan = await planner.PlanAsync(default);

        // E: has 40 GB: Cold and ColdOnFast leave 20, too little for ColdNoRoom (25), which goes to D:;
        // the 70 GB D: keeps after Hot, Pinned and HotOnSlow are too little for TooBig (85). A game in
        // another library waits for its own question, even with ConvertExisting on.
        Assert.Equal(["Hot>D:", "Cold>E:", "Pinned>D:", "ColdOnFast>E:", "HotOnSlow>D:", "ColdNoRoom>D:", "Answered>D:"], Moves(plan));
        // With ConvertExisting on, no home game waits for approval.
        Assert.Empty(plan.WaitingAtHome);
    }

    [Theory]
    [InlineData(false, false, 0, 2)]
    [InlineData(false, true, 1, 1)]
    [InlineData(true, false, 2, 0)]
    public async Task Home_games_wait_unless_approved_or_ConvertExisting(bool convertExisting, bool approveOne, int moves, int waiting)
    {
        Room("D:", 100 * GB);
        var planner = await Start(config => config.ConvertExisting = convertExisting, paid: true, Game("A", 1, 5), Game("B", 1, 5));

        // The approval list holds virtual paths; null approves nothing, so only ConvertExisting
        // can then move home games.
        var plan = await planner.PlanAsync(default, approveOne ? ["C:\\Steam\\steamapps\\common\\A"] : null);

        Assert.Equal(moves, plan.MovesNeeded);
        Assert.Equal(waiting, plan.WaitingAtHome.Count);
        // Each waiting install reports its full 5 GB size.
        Assert.All(plan.WaitingAtHome, install => Assert.Equal(5 * GB, install.SizeBytes));
    }

    [Fact]
    public async Task The_free_plan_sorts_onto_one_drive_an_operation()
    {
        Room("D:", 100 * GB);
        Room("E:", 100 * GB);
        var planner = await Start(config => config.ConvertExisting = true, paid: false,
            Game("Hot", 1, 10), Game("Cold", 90, 10), Game("ColdOnFast", 90, 10, "D:"), Game("HotOnSlow", 1, 10, "E:"));

        var plan = await planner.PlanAsync(default);

        // Once Hot picked D:, Cold goes there too and ColdOnFast stays on it.
        Assert.Equal(["Hot>D:", "Cold>D:", "HotOnSlow>D:"], Moves(plan));
    }

    [Fact]
    public async Task An_Always_answer_for_another_library_reaches_the_next_plan_without_a_reload()
    {
        Room("D:", 100 * GB);
        var planner = await Start(_ => { }, paid: false, Elsewhere("Bar", null));
        // Bar has no answer yet, so the first plan moves nothing.
        Assert.Empty((await planner.PlanAsync(default)).Moves);

        var scan = _services!.GetRequiredService<IStartupScanService>();
        // Bar's Always answer is given through the scan service. Baz is added afterwards with no
        // answer and is passed to the next plan as approved, so both moves show up without
        // reloading the config.
        await scan.ApplyOtherLibraryDecisionAsync([new DetectedInstall { Name = "Bar", Path = "G:\\Library\\Bar" }], OtherLibraryDecision.Always);
        await _services!.GetRequiredService<IHydraManifestService>().ChangeAsync(m => m.Games.Add(Elsewhere("Baz", null)), default);

        var plan = await planner.PlanAsync(default, ["G:\\Library\\Baz"]);
        Assert.Equal(["Bar>D:", "Baz>D:"], Moves(plan));
    }

    [Fact]
    public async Task A_played_compressed_game_that_cannot_be_decompressed_is_asked_about_unless_kept()
    {
        var played = Game("Played", 1, 10, "D:");
        played.Compressed = true;
        var kept = Game("Kept", 1, 10, "D:");
        (kept.Compressed, kept.KeepCompressed) = (true, true);
        var planner = await Start(_ => { }, paid: true, played, kept, Game("Plain", 1, 10, "D:"));
        var asked = new List<DecompressionFailedEventArgs>();
        planner.DecompressionFailed += (_, args) => asked.Add(args);

        await planner.CheckPlayedCompressedAsync(default);

        // Here, off Windows, compact.exe does not exist, which is the problem given.
        var question = Assert.Single(asked);
        // The question names the game, the drive it is stored on and its virtual path.
        Assert.Equal(("Played", "D:", played.VirtualPath), (question.Name, question.DriveKey, question.VirtualPath));
        Assert.Contains("compact", question.Problem);
        Assert.False(await planner.DecompressGameAsync(played.VirtualPath, default));
        // After Played is marked to stay compressed, the next check asks nothing. Kept is never
        // asked about, and Plain is not compressed.
        await planner.KeepCompressedAsync(played.VirtualPath, true);
        await planner.CheckPlayedCompressedAsync(default);
        Assert.Single(asked);
    }

    [Fact]
    public async Task Apply_moves_a_game_whole_and_describes_it_and_PlaceGame_refuses_what_cannot_be()
    {
        var library = Path.Combine(_dir, "Steam");
        var target = Path.Combine(_dir, "Fast", "ValdeRio");
        var folders = new[] { "One", "Two" }.Select(name => Path.Combine(library, "steamapps", "common", name)).ToArray();
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "game.bin"), new byte[4096]);
        }

        // The drive key of the temp volume; exactly 4096 bytes of room fits one game.
        var key = DriveRules.NormalizeDriveKey(target);
        Room(key, 4096);
        var games = folders.Select(folder => new ManifestGameEntry
        {
            Name = Path.GetFileName(folder), VirtualPath = folder, SizeDistribution = SizeDistribution.WholeOn(key, 4096),
        }).ToArray();
        var planner = await Start(config =>
        {
            config.SteamLibraryPath = library;
            config.Drives = [new DriveTarget { Path = target }];
        }, paid: true, games);

        // Only One is approved, so only One moves.
        var plan = await planner.PlanAsync(default, [folders[0]]);
        var result = await planner.ApplyAsync(plan, true, default);

        // The 4096 bytes freed at home are described as 4 KB.
        Assert.Equal((1, 0, 4096L), (result.Moved, result.Failed, result.BytesFreed));
        Assert.Equal("1 game(s) moved, freeing 4 KB at home.", result.Describe());
        // The home folder becomes a link, and the file now lives under the target folder.
        Assert.NotNull(new DirectoryInfo(folders[0]).LinkTarget);
        Assert.Equal(4096, new FileInfo(Path.Combine(target, "One", "game.bin")).Length);

        // With no usable room, placing Two on the unknown key Q: or on the full drive is refused
        // and Two stays a real folder. Placing One, which is already on that drive, still returns
        // true.
        _drives[0] = _drives[0] with { UsableBytes = 0 };
        Assert.False(await planner.PlaceGameAsync(folders[1], "Q:", default, false));
        Assert.False(await planner.PlaceGameAsync(folders[1], key, default, false));
        Assert.True(Directory.Exists(folders[1]) && new DirectoryInfo(folders[1]).LinkTarget is null);
        Assert.True(await planner.PlaceGameAsync(folders[0], key, default, false));

        _drives[0] = _drives[0] with { UsableBytes = 1 << 20 };
        // With 1 MB of room and no drive named, the planner picks a drive itself, and Two becomes
        // a link.
        Assert.True(await planner.PlaceGameAsync(folders[1], null, default, false));
        Assert.NotNull(new DirectoryInfo(folders[1]).LinkTarget);
    }

    private sealed class Space(List<DriveCapacity> drives) : ISpaceManager
    {
        /// <summary>
        /// Each call copies the current list, and the usable total is the sum of every drive's
        /// UsableBytes.
        /// </summary>
        public SpaceCapacity GetCapacity() => new([.. drives], drives.Sum(drive => drive.UsableBytes));
    }

    private sealed class Plan(bool paid) : ILicenseService
    {
        /// <summary>
        /// Every allowance follows paid; on the free tier only Steam is allowed as a platform.
        /// </summary>
        public UserTier GetUserTier() => paid ? UserTier.Paid : UserTier.Free;
        public bool AllowsPlatform(GamePlatform platform) => paid || platform == GamePlatform.Steam;
        public bool AllowsMultiplePlatforms => paid;
        public bool AllowsMultiDriveOptimization => paid;
        public bool AllowsBackgroundAutomation => paid;
        public bool AllowsAutoOptimize => paid;
        public bool AllowsAutoRestore => paid;
        public bool AllowsColdStorage => paid;
        public bool AllowsCloudFeatures => paid;
    }
}
