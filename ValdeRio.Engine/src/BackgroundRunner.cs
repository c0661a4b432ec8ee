using Microsoft.Extensions.Hosting;
using ValdeRio.Engine.Abstractions;

namespace ValdeRio.Engine;

/// <summary>
/// The engine's work while it runs: a scan when it starts and whenever Steam finishes writing a
/// game's manifest in a watched library, the check for compressed games played again, and the
/// compactor's passes. Everything goes through the operation coordinator, so it waits its turn
/// behind what the person started, and it all waits while a game is running when the settings say
/// so. A stop or a reload ends the run at its next safe point; a reload then starts a new one on
/// the new configuration.
/// </summary>
public sealed class BackgroundRunner(
    IEngineController controller,
    IConfigService config,
    IStartupScanService scan,
    IStoragePlanningService planning,
    IMaintenanceScheduler compactor,
    IOperationCoordinator operations,
    ILauncherActivity activity,
    IHydraLogger logger) : BackgroundService
{
    private const string ModuleName = "Engine";

    /// <summary>How often a due compactor pass is looked for.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>Steam writes a manifest several times as a download ends; the scan waits for quiet.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    private static readonly TimeSpan GameCheck = TimeSpan.FromSeconds(30);

    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _downloads = new(0, 1);
    private CancellationTokenSource? _run;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        controller.StateChanged += OnEngineChanged;
        controller.ConfigurationReloaded += OnEngineChanged;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                using var run = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                lock (_lock) _run = run;
                try
                {
                    try
                    {
                        // Read after the run is set, so a start or reload from here on ends this one.
                        if (controller.IsRunning)
                        {
                            await RunAsync(run.Token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception) when (!run.IsCancellationRequested)
                    {
                        // Thrown out of here it would stop the whole program with it.
                        logger.Error(ModuleName, "The engine's background work stopped; starting or reloading the engine tries again.", exception);
                    }

                    // Not running, or the run failed: wait for the next start, stop or reload.
                    await Task.Delay(Timeout.Infinite, run.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (run.IsCancellationRequested)
                {
                }
                finally
                {
                    lock (_lock) _run = null;
                }
            }
        }
        finally
        {
            controller.StateChanged -= OnEngineChanged;
            controller.ConfigurationReloaded -= OnEngineChanged;
        }
    }

    /// <summary>A start, stop or reload ends the current run; the loop then begins the right one.</summary>
    private void OnEngineChanged(object? sender, EventArgs e)
    {
        lock (_lock) _run?.Cancel();
    }

    private async Task RunAsync(CancellationToken run)
    {
        var current = config.Current;
        var watchers = new List<FileSystemWatcher>();
        try
        {
            foreach (var library in current.SteamLibraries.Append(current.SteamLibraryPath)
                         .Where(library => !string.IsNullOrWhiteSpace(library))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var steamapps = Path.Combine(library, "steamapps");
                if (!Directory.Exists(steamapps))
                {
                    logger.Warning(ModuleName, $"{library} has no steamapps folder, so its downloads are not watched.");
                    continue;
                }

                var watcher = new FileSystemWatcher(steamapps, "appmanifest_*.acf")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                watcher.Created += OnManifestWritten;
                watcher.Changed += OnManifestWritten;
                watcher.Renamed += OnManifestWritten;
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }

            logger.Info(ModuleName, $"Watching {watchers.Count} Steam librar{(watchers.Count == 1 ? "y" : "ies")} for finished downloads.");
            await ScanAsync(run).ConfigureAwait(false);
            if (current.Placement.RunAtStartup)
            {
                await PassAsync(MaintenanceScheduler.StartupReason, run).ConfigureAwait(false);
            }

            while (true)
            {
                if (await _downloads.WaitAsync(Tick, run).ConfigureAwait(false))
                {
                    await Task.Delay(Settle, run).ConfigureAwait(false);
                    // Writes during the wait are part of the same download.
                    _downloads.Wait(0, CancellationToken.None);
                    await ScanAsync(run).ConfigureAwait(false);
                }

                await PassAsync("Scheduled", run).ConfigureAwait(false);
            }
        }
        finally
        {
            foreach (var watcher in watchers)
            {
                watcher.Dispose();
            }
        }
    }

    private void OnManifestWritten(object sender, FileSystemEventArgs e)
    {
        // At most one scan waits; more writes before it starts are covered by it.
        try { _downloads.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Reads the libraries into the manifest and asks about new games, then decompresses the
    /// compressed games that were played again (a play shows as a manifest write too).
    /// </summary>
    private Task ScanAsync(CancellationToken run) => WorkAsync("Looking for new games", run, async token =>
    {
        await scan.ScanAsync(token).ConfigureAwait(false);
        await planning.CheckPlayedCompressedAsync(token).ConfigureAwait(false);
    });

    private async Task PassAsync(string reason, CancellationToken run)
    {
        await WhileGameRunsAsync(run).ConfigureAwait(false);
        try
        {
            await compactor.RunPassAsync(reason, run).ConfigureAwait(false);
        }
        catch (Exception exception) when (!run.IsCancellationRequested)
        {
            Report("The compactor's pass", exception);
        }
    }

    private async Task WorkAsync(string name, CancellationToken run, Func<CancellationToken, Task> work)
    {
        await WhileGameRunsAsync(run).ConfigureAwait(false);
        try
        {
            await operations.RunAsync(name, async token =>
            {
                using var both = CancellationTokenSource.CreateLinkedTokenSource(token, run);
                await work(both.Token).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (!run.IsCancellationRequested)
        {
            Report(name, exception);
        }
    }

    private async Task WhileGameRunsAsync(CancellationToken run)
    {
        var logged = false;
        while (config.Current.PauseWhileGamesRun && activity.IsGameRunning())
        {
            if (!logged)
            {
                logger.Info(ModuleName, "A game is running; background work waits until it closes.");
                logged = true;
            }

            await Task.Delay(GameCheck, run).ConfigureAwait(false);
        }
    }

    /// <summary>A failed piece of work is logged and the run goes on; the person's Stop is not a failure.</summary>
    private void Report(string name, Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            logger.Info(ModuleName, $"{name} was stopped.");
        }
        else
        {
            logger.Error(ModuleName, $"{name} failed.", exception);
        }
    }
}
