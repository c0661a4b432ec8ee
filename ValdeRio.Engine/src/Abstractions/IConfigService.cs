using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>
/// The configuration file. <see cref="Current"/> throws <see cref="InvalidOperationException"/>
/// until <see cref="LoadAsync"/> has run. <see cref="SaveAsync"/> writes the file only; callers
/// then call <see cref="LoadAsync"/> to make it current.
/// </summary>
public interface IConfigService
{
    HydraConfig Current { get; }

    string ConfigFilePath { get; }

    Task<HydraConfig> LoadAsync();

    Task SaveAsync(HydraConfig config);

    /// <summary>Sets, or with null removes, one game's pin; saves and reloads.</summary>
    Task SaveGameOverrideAsync(string gameName, GameOverride? gameOverride, CancellationToken cancellationToken);
}
