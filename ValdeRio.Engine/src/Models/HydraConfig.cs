using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdeRio.Engine.Models;

/// <summary>
/// The configuration the engine watches. The UI always edits a <see cref="Clone"/>, so a
/// cancelled window changes nothing.
/// </summary>
public sealed class HydraConfig
{
    /// <summary>False until Setup has been finished; the engine does not start before.</summary>
    public bool SetupCompleted { get; set; }

    /// <summary>Shows the developer-only parts of the UI (the USB stand-in dock among them).</summary>
    public bool DeveloperMode { get; set; }

    public HydraDockSettings HydraDock { get; set; } = new();

    /// <summary>The Steam library new games download into (the "home" library).</summary>
    public string SteamLibraryPath { get; set; } = string.Empty;

    /// <summary>Every Steam library ValdeRio manages.</summary>
    public string[] SteamLibraries { get; set; } = [];

    /// <summary>The folders on included drives that stored games are moved into.</summary>
    public List<DriveTarget> Drives { get; set; } = [];

    public DriveRuleSettings DriveRules { get; set; } = new();

    public PlacementSettings Placement { get; set; } = new();

    /// <summary>When on, games already at home are stored without asking first.</summary>
    public bool ConvertExisting { get; set; }

    /// <summary>When on, background work waits while a launcher has a game running.</summary>
    public bool PauseWhileGamesRun { get; set; } = true;

    /// <summary>Names of the <c>GamePlatform</c> launchers ValdeRio manages.</summary>
    public string[] EnabledPlatforms { get; set; } = [];

    /// <summary>Where each launcher installs its games, by launcher name.</summary>
    public Dictionary<string, string> LauncherHomes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string DownloadPath { get; set; } = string.Empty;

    public string[] DownloadPaths { get; set; } = [];

    public string[] IncludeDirectories { get; set; } = [];

    /// <summary>Per-game pins, by game name.</summary>
    public Dictionary<string, GameOverride> PerGameOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The last version whose release notes were shown.</summary>
    public string? LastSeenVersion { get; set; }

    public bool WalkthroughSeen { get; set; }

    /// <summary>The drive new games download to: the home Steam library's drive.</summary>
    [JsonIgnore]
    public string HomeDriveKey => ValdeRio.Engine.Models.DriveRules.NormalizeDriveKey(SteamLibraryPath);

    /// <summary>The rule set ValdeRio ships with: nothing chosen yet, setup not done.</summary>
    public static HydraConfig CreateDefault() => new();

    /// <summary>A deep copy, through the same JSON form the file uses.</summary>
    public HydraConfig Clone() =>
        JsonSerializer.Deserialize<HydraConfig>(JsonSerializer.Serialize(this))!;

    /// <summary>Warnings, in words for a person, about settings the engine cannot act on.</summary>
    public IEnumerable<string> Validate()
    {
        if (string.IsNullOrWhiteSpace(SteamLibraryPath))
        {
            yield return "No home Steam library is set, so ValdeRio does not know where new games arrive. Run Setup to choose it.";
        }

        if (Drives.Count == 0)
        {
            yield return "No drive is included, so ValdeRio has nowhere to store games. Include one under Drives.";
        }

        foreach (var drive in Drives)
        {
            if (HomeDriveKey.Length > 0 && string.Equals(drive.DriveKey, HomeDriveKey, StringComparison.OrdinalIgnoreCase))
            {
                yield return $"{drive.Path} is on the home drive {HomeDriveKey}; games stored there free no space on it.";
            }
            else if (DriveRules.ExcludeDrives.Contains(drive.DriveKey, StringComparer.OrdinalIgnoreCase))
            {
                yield return $"{drive.Path} is on {drive.DriveKey}, which is excluded, so no game is stored there.";
            }
        }
    }
}
