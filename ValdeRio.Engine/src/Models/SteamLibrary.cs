namespace ValdeRio.Engine.Models;

/// <summary>One Steam library folder.</summary>
public sealed class SteamLibrary
{
    public string Path { get; init; } = string.Empty;

    /// <summary>Where its games sit: <c>steamapps/common</c>.</summary>
    public string CommonPath => System.IO.Path.Combine(Path, "steamapps", "common");

    public int GameCount { get; init; }

    public long FreeBytes { get; init; }

    /// <summary>True for the library inside Steam's own folder.</summary>
    public bool IsSteamInstall { get; init; }
}
