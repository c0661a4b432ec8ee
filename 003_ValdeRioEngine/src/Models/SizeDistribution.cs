using System.Text.Json.Serialization;

namespace ValdeRio.Engine.Models;

/// <summary>A game's bytes per drive. A game moves whole, so normally one drive holds it all.</summary>
public sealed class SizeDistribution
{
    /// <summary>Bytes by drive key ("D:").</summary>
    public Dictionary<string, long> Drives { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public long TotalBytes => Drives.Values.Sum();

    public static SizeDistribution WholeOn(string driveKey, long bytes) =>
        new() { Drives = new(StringComparer.OrdinalIgnoreCase) { [driveKey] = bytes } };

    /// <summary>A byte count as a person reads it: "812 MB", "41.2 GB", "1.8 TB".</summary>
    public static string Humanize(long bytes)
    {
        throw new NotImplementedException();
    }
}
