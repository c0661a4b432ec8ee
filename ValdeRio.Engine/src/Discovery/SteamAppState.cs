namespace ValdeRio.Engine.Discovery;

/// <summary>One installed game, as its <c>appmanifest_*.acf</c> in a Steam library describes it.</summary>
public sealed class SteamAppState
{
    public string AppId { get; init; } = string.Empty;

    public string? Name { get; init; }

    /// <summary>The game's folder name under <c>steamapps/common</c>.</summary>
    public string InstallDir { get; init; } = string.Empty;

    public long SizeOnDisk { get; init; }

    /// <summary>Null when Steam records it as never played.</summary>
    public DateTimeOffset? LastPlayed { get; init; }
}
