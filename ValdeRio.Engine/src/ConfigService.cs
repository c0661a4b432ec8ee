using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// The configuration file. Saving writes the file only; <see cref="LoadAsync"/> makes what is on
/// disk current, so every part sees the same settings the file holds.
/// </summary>
public sealed class ConfigService(string configFilePath) : IConfigService
{
    // Saves come from the UI thread and from worker threads; one at a time keeps the temporary
    // file and a pin's read-change-write from overlapping.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile HydraConfig? _current;

    public HydraConfig Current =>
        _current ?? throw new InvalidOperationException("The configuration has not been loaded yet.");

    public string ConfigFilePath { get; } = configFilePath;

    public async Task<HydraConfig> LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await LoadUnlockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(HydraConfig config)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await JsonFile.WriteAsync(ConfigFilePath, config).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveGameOverrideAsync(string gameName, GameOverride? gameOverride, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The pin is set on a copy, so Current changes only once the file holds it.
            var next = Current.Clone();
            if (gameOverride is null)
            {
                next.PerGameOverrides.Remove(gameName);
            }
            else
            {
                next.PerGameOverrides[gameName] = gameOverride;
            }

            await JsonFile.WriteAsync(ConfigFilePath, next, cancellationToken).ConfigureAwait(false);
            await LoadUnlockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HydraConfig> LoadUnlockedAsync()
    {
        // A first run has no file yet; the defaults stand in until Setup saves one.
        var loaded = await JsonFile.ReadAsync<HydraConfig>(ConfigFilePath).ConfigureAwait(false)
                     ?? HydraConfig.CreateDefault();
        _current = loaded;
        return loaded;
    }
}
