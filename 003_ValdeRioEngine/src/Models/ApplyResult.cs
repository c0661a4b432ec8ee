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
        throw new NotImplementedException();
    }
}
