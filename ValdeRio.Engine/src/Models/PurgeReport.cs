namespace ValdeRio.Engine.Models;

/// <summary>What cleaning up leftover folders did.</summary>
public sealed class PurgeReport
{
    public int Folders { get; init; }

    public long Bytes { get; init; }

    /// <summary>True when nothing was deleted, only counted.</summary>
    public bool DryRun { get; init; }

    public string Describe()
    {
        var size = SizeDistribution.Humanize(Bytes);
        if (Folders == 0)
        {
            return "No leftover folders were found.";
        }

        return DryRun
            ? $"{Folders} leftover folder(s) hold {size}; nothing was deleted."
            : $"{Folders} leftover folder(s) removed; {size} came back.";
    }
}
