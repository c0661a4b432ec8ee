namespace ValdeRio.Licensing;

/// <summary>
/// A game launcher ValdeRio recognises. The names are the user-facing brand names; which
/// platforms are <em>allowed</em> is decided by the licence tier, not by this enum.
/// </summary>
public enum GamePlatform
{
    /// <summary>
    /// Values are implicit, 0 to 5 in this order; inserting a member renumbers all that follow.
    /// </summary>
    Steam,
    EpicGames,
    UbisoftConnect,
    EAApp,
    GOGGalaxy,
    XboxPC,
}
