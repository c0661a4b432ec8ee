using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// A game's effective rule from the configuration. The configuration is taken once and kept until
/// <see cref="Invalidate"/>, so one pass of the engine sees one set of rules throughout.
/// </summary>
public sealed class RuleResolver(IConfigService config) : IRuleResolver
{
    private volatile Rules? _rules;

    public HydraConfig Config => Resolve().Config;

    public IReadOnlyList<DriveTarget> Targets => Resolve().Targets;

    public string? PinnedDrive(string gameName) =>
        Config.PerGameOverrides.TryGetValue(gameName, out var pin) && !string.IsNullOrWhiteSpace(pin.PreferredDrive)
            ? DriveRules.NormalizeDriveKey(pin.PreferredDrive)
            : null;

    public bool IsHot(DateTimeOffset? lastPlayed) =>
        lastPlayed is not { } playedAt || playedAt >= DateTimeOffset.UtcNow.AddDays(-Config.Placement.ColdAfterDays);

    public void Invalidate() => _rules = null;

    private Rules Resolve()
    {
        if (_rules is { } rules)
        {
            return rules;
        }

        var current = config.Current;
        var excluded = current.DriveRules.ExcludeDrives.Select(DriveRules.NormalizeDriveKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        rules = new Rules(current, current.Drives.Where(drive => !excluded.Contains(drive.DriveKey)).ToList());
        _rules = rules;
        return rules;
    }

    private sealed record Rules(HydraConfig Config, IReadOnlyList<DriveTarget> Targets);
}
