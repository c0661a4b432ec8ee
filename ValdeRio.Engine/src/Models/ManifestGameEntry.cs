namespace ValdeRio.Engine.Models;

/// <summary>One game the engine knows.</summary>
public sealed class ManifestGameEntry
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Where the launcher looks for the game: its folder at home, or the link there.</summary>
    public string VirtualPath { get; set; } = string.Empty;

    /// <summary>The launcher's own ID for the game (Steam's app ID), when it has one.</summary>
    public string? AppId { get; set; }

    public GameStatus Status { get; set; }

    public DateTimeOffset? LastPlayed { get; set; }

    public SizeDistribution SizeDistribution { get; set; } = new();

    /// <summary>The drive the game is stored on, or null while it is at home.</summary>
    public string? StoredDriveKey { get; set; }

    /// <summary>False when the person asked ValdeRio to leave this game alone.</summary>
    public bool Managed { get; set; } = true;

    public bool Compressed { get; set; }

    public long CompressedBytes { get; set; }

    /// <summary>True when the person chose to leave it compressed, so playing it again asks nothing.</summary>
    public bool KeepCompressed { get; set; }

    /// <summary>The <c>GamePlatform</c> name of the launcher that installed it.</summary>
    public string? Platform { get; set; }

    /// <summary>Why the game could not be moved, in words; null when nothing blocks it.</summary>
    public string? Blocked { get; set; }

    /// <summary>
    /// The person's answer for a game in a Steam library other than the home one (Manage or
    /// Leave); null until asked, so the question comes back.
    /// </summary>
    public OtherLibraryDecision? OtherLibrary { get; set; }
}
