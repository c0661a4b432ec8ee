using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>The record of every game the engine knows and what it moved.</summary>
public interface IHydraManifestService
{
    /// <summary>Throws <see cref="InvalidOperationException"/> until <see cref="LoadAsync"/> has run.</summary>
    HydraManifest Current { get; }

    Task LoadAsync();

    /// <summary>Changes the entry at <paramref name="virtualPath"/>, saves and raises <see cref="ManifestChanged"/>.</summary>
    Task UpdateAsync(string virtualPath, Action<ManifestGameEntry> update, CancellationToken cancellationToken);

    /// <summary>Changes the manifest as a whole (adding or removing games), saves and raises <see cref="ManifestChanged"/>.</summary>
    Task ChangeAsync(Action<HydraManifest> change, CancellationToken cancellationToken);

    event EventHandler ManifestChanged;
}
