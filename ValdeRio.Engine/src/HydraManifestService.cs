using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// The manifest file. Each change is made on a copy, written, and only then made current, so a
/// reader never sees a list that is being changed under it, nor a change the file does not hold.
/// </summary>
public sealed class HydraManifestService(string manifestPath) : IHydraManifestService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile HydraManifest? _current;

    public event EventHandler? ManifestChanged;

    public HydraManifest Current =>
        _current ?? throw new InvalidOperationException("The manifest has not been loaded yet.");

    public async Task LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // No file yet means no game has been recorded.
            _current = await JsonFile.ReadAsync<HydraManifest>(manifestPath).ConfigureAwait(false) ?? new HydraManifest();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task UpdateAsync(string virtualPath, Action<ManifestGameEntry> update, CancellationToken cancellationToken)
    {
        var key = NormalizeKey(virtualPath);
        return ChangeAsync(manifest =>
        {
            // Paths are compared as the main window compares them: full, no trailing separator,
            // in any case.
            var entry = manifest.Games.FirstOrDefault(game =>
                            string.Equals(NormalizeKey(game.VirtualPath), key, StringComparison.OrdinalIgnoreCase))
                        ?? throw new KeyNotFoundException($"ValdeRio has no record of a game at {virtualPath}.");
            update(entry);
        }, cancellationToken);
    }

    public async Task ChangeAsync(Action<HydraManifest> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var next = JsonFile.Copy(Current);
            change(next);
            await JsonFile.WriteAsync(manifestPath, next, cancellationToken).ConfigureAwait(false);
            _current = next;
        }
        finally
        {
            _gate.Release();
        }

        ManifestChanged?.Invoke(this, EventArgs.Empty);
    }

    // A path as the engine writes it: full, no trailing separator.
    private static string NormalizeKey(string path)
    {
        try
        {
            // GetFullPath throws on malformed or empty paths; such a path is compared as given.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return path;
        }
    }
}
