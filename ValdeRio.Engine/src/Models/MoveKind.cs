namespace ValdeRio.Engine.Models;

public enum MoveKind
{
    /// <summary>From home to an included drive.</summary>
    Store,

    /// <summary>From an included drive back home.</summary>
    PromoteToHome,

    CompressInPlace,

    DecompressInPlace,

    /// <summary>From one included drive to another.</summary>
    Relocate,
}
