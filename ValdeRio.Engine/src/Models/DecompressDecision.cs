namespace ValdeRio.Engine.Models;

/// <summary>The answer to "a played game could not be decompressed".</summary>
public enum DecompressDecision
{
    /// <summary>Not now. First, so a closed dialog changes nothing.</summary>
    Skip,

    /// <summary>Try decompressing again.</summary>
    RetryWithMore,

    /// <summary>Leave it compressed and do not ask again.</summary>
    KeepCompressed,

    /// <summary>Move it to a drive with room, where it is decompressed.</summary>
    Move,
}
