/*
 * Runs the engine end to end against a Steam library built in a temp folder. Each test writes app
 * manifests and game folders, builds the services as the program does, saves and reloads a config
 * that points at that library, then starts the hosted work and the engine. Outcomes are read from
 * the maintenance scheduler's LastRun, the manifest's game entries, and whether a game folder has
 * become a link. Tests needing another licence or capacity swap services in through the replace
 * hook before the provider is built.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Engine.Platforms;
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

/// <summary>The running engine over a Steam library laid out in a temp folder, wired as the program wires it.</summary>
public sealed class BackgroundEngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, config and
    /// library.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("valderio-engine-").FullName;
    /// <summary>
    /// Null until StartAsync builds it; Get and RunEngineAsync assume it is built.
    /// </summary>
    private ServiceProvider? _services;

    private string Library => Path.Combine(_root, "Steam");

    public void Dispose()
    {
        // Stopped before the folder goes, so no scan is still reading it.
        _services?.GetRequiredService<IHostedService>().StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _services?.Dispose();
        // Recursive, so the libraries, config, log and manifest under the root go too.
        Directory.Delete(_root, recursive: true);
    }

    private T Get<T>() where T : notnull => _services!.GetRequiredService<T>();

    /// <summary>
    /// App("10") writes folder Game10 with one data file and a manifest naming it "Game 10" with
    /// SizeOnDisk 4; Game and the assertions look games up by those names. A null library means
    /// Library.
    /// </summary>
    private void App(string id, string? library = null)
    {
        var steamapps = Directory.CreateDirectory(Path.Combine(library ?? Library, "steamapps")).FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(steamapps, "common", "Game" + id)).FullName, "data.bin"), "data");
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\"{id}\"\n\t\"name\"\t\"Game {id}\"\n\t\"installdir\"\t\"Game{id}\"\n\t\"SizeOnDisk\"\t\"4\"\n}}\n");
    }

    private async Task StartAsync(Action<HydraConfig>? setUp = null, Action<IServiceCollection>? replace = null)
    {
        var services = new ServiceCollection()
            .AddValdeRioEngine(Path.Combine(_root, "config.json"), Path.Combine(_root, "ValdeRio.log"), Path.Combine(_root, "manifest.json"))
            .AddValdeRioBackgroundRunner()
            .AddValdeRioLicensing()
            .AddValdeRioPlatforms();
        // Runs after the standard registrations, so a singleton added here is the one resolved for
        // that service.
        replace?.Invoke(services);
        _services = services.BuildServiceProvider();
        // The config is saved and then loaded, so services read it from disk as they would at
        // program start.
        var config = HydraConfig.CreateDefault();
        (config.SetupCompleted, config.EnabledPlatforms, config.SteamLibraryPath, config.SteamLibraries) = (true, ["Steam"], Library, [Library]);
        // The storage target inside the root; the Steam adapter test checks that it gets created.
        config.Drives = [new DriveTarget { Path = Path.Combine(_root, "ValdeRio") }];
        // Runs after the defaults, so a test's changes win.
        setUp?.Invoke(config);
        await Get<IConfigService>().SaveAsync(config);
        await Get<IConfigService>().LoadAsync();
        await Get<IHydraManifestService>().LoadAsync();
    }

    /// <summary>Starts the hosted work as the program does, then the engine.</summary>
    private async Task RunEngineAsync()
    {
        // Hosted work is started before the engine is asked to start, matching the program's
        // order.
        await _services!.GetRequiredService<IHostedService>().StartAsync(CancellationToken.None);
        Get<IEngineController>().RequestStart();
    }

    private async Task<MaintenanceRun> LastRunAsync()
    {
        // Polls 100 times at 100 ms, about ten seconds, for the first pass; if none comes, null is
        // returned and the test fails on it.
        for (var i = 0; i < 100 && Get<IMaintenanceScheduler>().LastRun is null; i++)
        {
            await Task.Delay(100);
        }

        return Get<IMaintenanceScheduler>().LastRun!;
    }

    /// <summary>
    /// Single throws unless the manifest has exactly one entry with that name.
    /// </summary>
    private ManifestGameEntry Game(string id) => Get<IHydraManifestService>().Current.Games.Single(game => game.Name == "Game " + id);

    [Fact]
    public async Task On_the_free_plan_new_games_are_asked_about_at_start_and_after_a_download_and_not_moved()
    {
        App("10");
        await StartAsync();
        // Three one-shot answers, filled in order: the start scan, the scan after a download, the
        // scan after a reload.
        var questions = new List<TaskCompletionSource<string[]>> { new(), new(), new() };
        Get<IStartupScanService>().NewInstallsDetected += (_, e) =>
            questions.First(question => !question.Task.IsCompleted).TrySetResult(e.Installs.Select(install => install.Name).ToArray());

        await RunEngineAsync();
        Assert.Equal(["Game 10"], await questions[0].Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Adding a game while the engine runs triggers the second question; it lists both games,
        // so the names are sorted before comparing.
        App("20");
        Assert.Equal(["Game 10", "Game 20"], (await questions[1].Task.WaitAsync(TimeSpan.FromSeconds(10))).Order());
        // A reload starts the running engine over, with its scan.
        Get<IEngineController>().RequestReload();
        // The reload's scan asks about both games again.
        Assert.Equal(2, (await questions[2].Task.WaitAsync(TimeSpan.FromSeconds(10))).Length);

        var run = await LastRunAsync();
        // On the free plan the startup pass is recorded as skipped, with this reason.
        Assert.Equal(("Startup", true, "the free plan moves games only when you ask"), (run.Reason, run.Skipped, run.SkipReason));
        Assert.Equal(GameStatus.Managed, Game("10").Status);
        // A null LinkTarget means the folder is still a real directory, so the game was not moved.
        Assert.Null(new DirectoryInfo(Path.Combine(Library, "steamapps", "common", "Game10")).LinkTarget);
    }

    [Fact]
    public async Task On_a_paid_plan_a_pass_stores_a_game_and_records_it_but_is_held_back_after_the_person_acts()
    {
        App("10");
        var signer = new TestSigner();
        // The licence comes from a token signed by the test signer and checked with its verifier,
        // on fixed hardware.
        var paid = new LicenseService(new LicenseManager(new MemoryLicenseStore { Token = signer.Sign() }, new FixedHardware(), StubHandler.Answering(500, "").Client(), signer.Verifier));
        // One volume here: the test's own capacity report has the target drive apart from home, with room.
        await StartAsync(config => config.ConvertExisting = true, services => services.AddSingleton<ILicenseService>(paid)
            .AddSingleton<ISpaceManager>(new Room(DriveRules.NormalizeDriveKey(_root))));

        await RunEngineAsync();
        var run = await LastRunAsync();

        // The startup pass ran, placing one game and repacking none.
        Assert.Equal(("Startup", false, 1, 0), (run.Reason, run.Skipped, run.Placed, run.Repacked));
        Assert.Equal(GameStatus.Stored, Game("10").Status);
        // The game folder is now a link to where the game was stored.
        Assert.NotNull(new DirectoryInfo(Path.Combine(Library, "steamapps", "common", "Game10")).LinkTarget);

        var compactor = Get<IMaintenanceScheduler>();
        // Activity noted just before a pass makes the scheduler hold that pass back.
        compactor.NoteUserActivity();
        await compactor.RunPassAsync("Startup", CancellationToken.None);
        Assert.Equal((true, "you were organizing games a moment ago"), (compactor.LastRun!.Skipped, compactor.LastRun.SkipReason));
    }

    [Fact]
    public async Task Start_stop_and_reload_are_announced_once_each()
    {
        await StartAsync();
        var engine = Get<IEngineController>();
        var states = new List<bool>();
        var reloaded = new TaskCompletionSource();
        engine.StateChanged += (_, e) => states.Add(e.IsRunning);
        engine.ConfigurationReloaded += (_, _) => reloaded.SetResult();

        engine.RequestStart();
        engine.RequestStart();
        engine.RequestStop();
        engine.RequestStop();
        // A changed copy is saved; the reload must pick it up, which the PauseWhileGamesRun check
        // proves.
        var changed = Get<IConfigService>().Current.Clone();
        changed.PauseWhileGamesRun = false;
        await Get<IConfigService>().SaveAsync(changed);
        engine.RequestReload();
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Each repeated request announced once: one start, one stop, and the reload of a stopped
        // engine adds no state change.
        Assert.Equal([true, false], states);
        Assert.False(engine.IsRunning);
        Assert.False(Get<IConfigService>().Current.PauseWhileGamesRun);
    }

    [Fact]
    public async Task The_steam_adapter_records_the_libraries_and_lists_their_games()
    {
        // Steam's list in the known library names a second one.
        var second = Path.Combine(_root, "Library2");
        App("10");
        App("20", second);
        // Steam's list in the first library names the second, so scanning adds it to
        // SteamLibraries.
        File.WriteAllText(Path.Combine(Library, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\" {{ \"1\" {{ \"path\" \"{second}\" }} }}");
        // An empty SteamLibraryPath with only the first library known.
        await StartAsync(config => (config.SteamLibraryPath, config.SteamLibraries) = ("", [Library]));
        var factory = Get<PlatformAdapterFactory>();
        var steam = factory.GetAdapter(GamePlatform.Steam);

        await steam.ScanLibrariesAsync();
        await steam.InitializeColdStorageAsync();
        var games = await steam.GetInstalledGamesAsync();

        // Only the Steam adapter was asked for, so the Epic Games one was never built.
        Assert.False(factory.IsBuilt(GamePlatform.EpicGames));
        Assert.Equal([Library, second], Get<IConfigService>().Current.SteamLibraries);
        Assert.True(Directory.Exists(Path.Combine(_root, "ValdeRio")));
        Assert.Equal(["Game10", "Game20"], games.Select(game => Path.GetFileName(game.InstallPath)).Order());
    }

    private sealed class Room(string key) : ISpaceManager
    {
        /// <summary>
        /// One drive under the root's drive key, with 1 &lt;&lt; 30 in several of its numeric
        /// fields.
        /// </summary>
        public SpaceCapacity GetCapacity() => new([new DriveCapacity(key, key, 0, 0, 1 << 30, 1 << 30, 0, 0, 1 << 30, false, DriveKind.Unknown, false, "")], 1 << 30);
    }
}
