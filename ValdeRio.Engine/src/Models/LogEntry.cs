namespace ValdeRio.Engine.Models;

/// <summary>One line of the activity log.</summary>
public sealed record LogEntry(DateTimeOffset Time, LogLevel Level, string Module, string Message, Exception? Exception = null)
{
    /// <summary>One line: local time, level, module, message, and the exception's message.</summary>
    public string ToDisplayLine()
    {
        var line = $"{Time.ToLocalTime():yyyy-MM-dd HH:mm:ss} {Level,-7} [{Module}] {Message}";
        if (Exception is not null)
        {
            line += $" ({Exception.Message})";
        }

        // A message or exception text spanning lines would break the one-line-per-entry log.
        return line.ReplaceLineEndings(" ");
    }
}
