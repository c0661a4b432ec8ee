namespace ValdeRio.Engine.Models;

/// <summary>The record of every game the engine knows and what it has moved.</summary>
public sealed class HydraManifest
{
    public List<ManifestGameEntry> Games { get; set; } = [];
}
