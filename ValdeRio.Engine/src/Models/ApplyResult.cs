namespace ValdeRio.Engine.Models;

/// <summary>What applying a plan did.</summary>
public sealed class ApplyResult
{
    public int Moved { get; init; }

    public int Failed { get; init; }

    /// <summary>Bytes that left the home drive.</summary>
    public long BytesFreed { get; init; }

    /// <summary>One sentence for the status line.</summary>
    public string Describe()
    {
        var freed = BytesFreed > 0 ? $", freeing {SizeDistribution.Humanize(BytesFreed)} at home" : string.Empty;
        var failed = Failed > 0 ? $"; {Failed} could not be moved and stayed where they were" : string.Empty;
        return $"{Moved} game(s) moved{freed}{failed}.";
    }
}
