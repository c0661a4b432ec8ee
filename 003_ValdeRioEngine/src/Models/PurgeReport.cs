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
        throw new NotImplementedException();
    }
}
