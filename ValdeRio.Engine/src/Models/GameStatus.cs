namespace ValdeRio.Engine.Models;

public enum GameStatus
{
    /// <summary>At home, where the launcher installed it.</summary>
    Managed,

    /// <summary>Moved whole to an included drive, with a link left at home.</summary>
    Stored,
}
