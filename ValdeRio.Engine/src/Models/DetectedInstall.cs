namespace ValdeRio.Engine.Models;

/// <summary>A game found where the person has not yet said what ValdeRio may do with it.</summary>
public sealed class DetectedInstall
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    /// <summary>One line with the game and its size.</summary>
    public string Describe() => $"{Name} ({SizeDistribution.Humanize(SizeBytes)})";
}
