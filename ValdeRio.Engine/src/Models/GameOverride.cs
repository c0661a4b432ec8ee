namespace ValdeRio.Engine.Models;

/// <summary>A game's pin.</summary>
public sealed class GameOverride
{
    /// <summary>The drive key ("D:") the game is kept on, or null for the rules' choice.</summary>
    public string? PreferredDrive { get; set; }
}
