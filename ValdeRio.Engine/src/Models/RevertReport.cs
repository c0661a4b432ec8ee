namespace ValdeRio.Engine.Models;

/// <summary>The result of bringing every stored game home.</summary>
public sealed class RevertReport
{
    public int Total { get; init; }

    public int Returned { get; init; }

    /// <summary>Why each game that stayed stored could not come home, in words.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    public bool IsComplete => Returned == Total;

    /// <summary>One sentence, such as "11 of 12 games are home; Foo needs 40 GB more on C:".</summary>
    public string Describe()
    {
        var home = $"{Returned} of {Total} {(Total == 1 ? "game is" : "games are")} home";
        return Problems.Count == 0 ? home : $"{home}; {string.Join("; ", Problems)}";
    }
}
