using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>A game's effective rule from the configuration, cached until <see cref="Invalidate"/>.</summary>
public interface IRuleResolver
{
    /// <summary>The configuration the rules come from.</summary>
    HydraConfig Config { get; }

    /// <summary>The drive a game is pinned to, or null.</summary>
    string? PinnedDrive(string gameName);

    /// <summary>Whether a game last played at <paramref name="lastPlayed"/> is hot (never played counts as hot).</summary>
    bool IsHot(DateTimeOffset? lastPlayed);

    /// <summary>The included drives' targets, excluded drives left out, in the configuration's order.</summary>
    IReadOnlyList<DriveTarget> Targets { get; }

    void Invalidate();
}
