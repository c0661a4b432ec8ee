namespace ValdeRio.UI.ViewModels;

public sealed record DockHubOption(string Name, IReadOnlyList<string> HardwareIds)
{
    /// <summary>True when <paramref name="ids"/> holds as many entries as this model's hardware
    /// ids and each of them is one of those ids (case-insensitive).</summary>
    public bool IsModel(IReadOnlyCollection<string> ids) =>
        ids.Count == HardwareIds.Count
        && ids.All(id => HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase));

    public override string ToString() => Name;
}
