using Microsoft.Extensions.DependencyInjection;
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
    private readonly string _root = Directory.CreateTempSubdirectory("valderio-engine-").FullName;
    private ServiceProvider? _services;

    private string Library => Path.Combine(_root, "Steam");

    public void Dispose()
    {
        _services?.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private T Get<T>() where T : notnull => _services!.GetRequiredService<T>();

    private void App(string id)
    {
        var steamapps = Directory.CreateDirectory(Path.Combine(Library, "steamapps")).FullName;
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(steamapps, "common", "Game" + id)).FullName + "/data.bin", "data");
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\"{id}\"\n\t\"name\"\t\"Game {id}\"\n\t\"installdir\"\t\"Game{id}\"\n\t\"SizeOnDisk\"\t\"4\"\n}}\n");
    }

    private async Task StartAsync(Action<HydraConfig>? setUp = null, ILicenseService? license = null)
    {
        var services = new ServiceCollection()
            .AddValdeRioEngine(Path.Combine(_root, "config.json"), Path.Combine(_root, "ValdeRio.log"), Path.Combine(_root, "manifest.json"))
            .AddValdeRioBackgroundRunner()
            .AddValdeRioLicensing()
            .AddValdeRioPlatforms();
        if (license is not null)
        {
            services.AddSingleton(license);
        }

        _services = services.BuildServiceProvider();
        var config = HydraConfig.CreateDefault();
        (config.SetupCompleted, config.SteamLibraryPath, config.SteamLibraries) = (true, Library, [Library]);
        config.Drives = [new DriveTarget { Path = Path.Combine(_root, "ValdeRio") }];
        setUp?.Invoke(config);
        await Get<IConfigService>().SaveAsync(config);
        await Get<IConfigService>().LoadAsync();
        await Get<IHydraManifestService>().LoadAsync();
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
        var changed = Get<IConfigService>().Current.Clone();
        changed.PauseWhileGamesRun = false;
        await Get<IConfigService>().SaveAsync(changed);
        engine.RequestReload();
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal([true, false], states);
        Assert.False(engine.IsRunning);
        Assert.False(Get<IConfigService>().Current.PauseWhileGamesRun);
    }

    [Fact]
    public async Task The_steam_adapter_records_the_libraries_and_lists_their_games()
    {
        App("10");
        App("20");
        await StartAsync(config => (config.SteamLibraryPath, config.SteamLibraries) = ("", [Library]));
        var factory = Get<PlatformAdapterFactory>();
        var steam = factory.GetAdapter(GamePlatform.Steam);

        await steam.ScanLibrariesAsync();
        await steam.InitializeColdStorageAsync();
        var games = await steam.GetInstalledGamesAsync();

        Assert.False(factory.IsBuilt(GamePlatform.EpicGames));
        Assert.Equal([Library], Get<IConfigService>().Current.SteamLibraries);
        Assert.True(Directory.Exists(Path.Combine(_root, "ValdeRio")));
        Assert.Equal(["Game10", "Game20"], games.Select(game => Path.GetFileName(game.InstallPath)).Order());
    }
}
