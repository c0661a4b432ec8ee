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
        string[] units = ["bytes", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Tenths only from gigabytes up, where they still mean something on a drive.
        return unit < 3 ? $"{value:0} {units[unit]}" : $"{value:0.#} {units[unit]}";
    }
}
