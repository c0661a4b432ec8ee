using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;

namespace ValdeRio.Engine.Platforms;

/// <summary>Steam, as the launcher picker and Settings set it up and ask it where its games are.</summary>
public sealed class SteamPlatformAdapter(ISteamLibraryLocator locator, IConfigService config, IEngineController controller)
{
    /// <summary>Finds Steam's libraries and records them, and the one it installs into when none is set yet.</summary>
    public async Task ScanLibrariesAsync()
    {
        var found = await locator.DetectAsync().ConfigureAwait(false);
        var next = config.Current.Clone();
        next.SteamLibraries = next.SteamLibraries.Concat(found.Select(library => library.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (string.IsNullOrWhiteSpace(next.SteamLibraryPath)
            && await locator.FindDefaultLibraryAsync(found, CancellationToken.None).ConfigureAwait(false) is { } home)
        {
            next.SteamLibraryPath = home.Path;
        }

        await config.SaveAsync(next).ConfigureAwait(false);
        await config.LoadAsync().ConfigureAwait(false);
    }

    /// <summary>Creates the folder stored games go into on each included drive.</summary>
    public Task InitializeColdStorageAsync()
    {
        foreach (var drive in config.Current.Drives)
        {
            Directory.CreateDirectory(drive.Path);
        }

        return Task.CompletedTask;
    }

    /// <summary>Has a running engine start over, so it watches the libraries just recorded.</summary>
    public Task InitializeSchedulerAsync()
    {
        if (controller.IsRunning)
        {
            controller.RequestReload();
        }

        return Task.CompletedTask;
    }

    /// <summary>Every game Steam has installed in its libraries; a library that cannot be read is passed over.</summary>
    public async Task<IEnumerable<InstalledGame>> GetInstalledGamesAsync()
    {
        var games = new List<InstalledGame>();
        foreach (var library in await locator.DetectAsync().ConfigureAwait(false))
        {
            try
            {
                games.AddRange(SteamAppManifest.ReadAll(library.Path)
                    .Select(state => new InstalledGame(Path.Combine(library.CommonPath, state.InstallDir))));
            }
            catch (Exception)
            {
            }
        }

        return games;
    }
}
