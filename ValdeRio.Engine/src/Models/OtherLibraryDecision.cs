namespace ValdeRio.Engine.Models;

/// <summary>The answer to "games found in another library".</summary>
public enum OtherLibraryDecision
{
    /// <summary>No answer yet: nothing is moved and the question comes back. First, so a closed dialog moves nothing.</summary>
    Ignore,

    /// <summary>Store these games.</summary>
    Manage,

    /// <summary>Store these and every such game from now on.</summary>
    Always,

    /// <summary>Leave these games where they are.</summary>
    Leave,
}
