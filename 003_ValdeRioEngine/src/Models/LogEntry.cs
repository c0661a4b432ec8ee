namespace ValdeRio.Engine.Models;

/// <summary>One line of the activity log.</summary>
public sealed record LogEntry(DateTimeOffset Time, LogLevel Level, string Module, string Message, Exception? Exception = null)
{
    /// <summary>One line: local time, level, module, message, and the exception's message.</summary>
    public string ToDisplayLine()
    {
        throw new NotImplementedException();
    }
}
