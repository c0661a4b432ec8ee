namespace ValdeRio.Engine.Models;

/// <summary>The answer to "new games are waiting at home".</summary>
public enum StoreDecision
{
    /// <summary>Leave them at home for now. First, so a closed dialog stores nothing.</summary>
    Skip,

    /// <summary>Store these games.</summary>
    Store,

    /// <summary>Store these and every new game from now on.</summary>
    Always,
}
