using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Whether the engine runs. The work itself is the background runner's: it follows
/// <see cref="StateChanged"/> and <see cref="ConfigurationReloaded"/>, so switching here is only a
/// flag and an event, and may be asked from any thread.
/// </summary>
public sealed class EngineController(
    IConfigService config,
    IHydraManifestService manifest,
    IRuleResolver rules,
    IHydraLogger logger) : IEngineController
{
    private const string ModuleName = "Engine";

    private readonly Lock _lock = new();
    private bool _running;

    public event EventHandler<EngineStateChangedEventArgs>? StateChanged;

    public event EventHandler? ConfigurationReloaded;

    public bool IsRunning
    {
        get { lock (_lock) return _running; }
    }

    public void RequestStart() => Switch(true);

    public void RequestStop() => Switch(false);

    public void RequestReload()
    {
        // Callers are on the UI thread and do not wait; the files are read on a worker.
        _ = Task.Run(async () =>
        {
            try
            {
                await config.LoadAsync().ConfigureAwait(false);
                await manifest.LoadAsync().ConfigureAwait(false);
                // The rules are cached for a pass; the next pass must see the new settings.
                rules.Invalidate();
                logger.Info(ModuleName, "Configuration reloaded.");
            }
            catch (Exception exception)
            {
                logger.Error(ModuleName, "Could not reload the configuration; the engine carries on with what it had.", exception);
                return;
            }

            // A running engine's runner starts over on this, with the new configuration.
            ConfigurationReloaded?.Invoke(this, EventArgs.Empty);
        });
    }

    private void Switch(bool running)
    {
        lock (_lock)
        {
            if (_running == running)
            {
                return;
            }

            _running = running;
        }

        logger.Info(ModuleName, running ? "Engine started." : "Engine stopped.");
        StateChanged?.Invoke(this, new EngineStateChangedEventArgs(running));
    }
}
