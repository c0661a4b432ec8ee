using System.Text.Json.Serialization;

namespace ValdeRio.Engine.Models;

/// <summary>A target folder on an included drive, where stored games go.</summary>
public sealed class DriveTarget
{
    public string Path { get; set; } = string.Empty;

    /// <summary>The most this drive may hold, in gibibytes; 0 means no limit.</summary>
    public long MaxUsageGB { get; set; }

    [JsonIgnore]
    public string DriveKey => DriveRules.NormalizeDriveKey(Path);
}
