namespace ValdeRio.UI.Services;

/// <summary>What the tray icon shows the engine to be doing.</summary>
public enum TrayState
{
    /// <summary>The engine is not running.</summary>
    Idle,
    /// <summary>Running, with nothing under way.</summary>
    Active,
    /// <summary>An operation or a move is under way.</summary>
    Busy,
}
