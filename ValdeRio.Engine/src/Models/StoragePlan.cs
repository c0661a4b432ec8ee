namespace ValdeRio.Engine.Models;

/// <summary>Where every game belongs, as the planner sees it now.</summary>
public sealed class StoragePlan
{
    public IReadOnlyList<PlannedMove> Moves { get; init; } = [];

    public int MovesNeeded => Moves.Count;

    /// <summary>Games at home that wait for the person's yes before they move.</summary>
    public IReadOnlyList<DetectedInstall> WaitingAtHome { get; init; } = [];
}
