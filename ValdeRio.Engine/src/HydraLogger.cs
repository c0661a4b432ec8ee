using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// ValdeRio's own log file. Each entry is appended as one line and then raised for the activity
/// log, on the thread that logged it.
/// </summary>
public sealed class HydraLogger(string logFilePath) : IHydraLogger
{
    private readonly Lock _fileLock = new();

    public event EventHandler<LogEntry>? EntryLogged;

    public string LogFilePath { get; } = logFilePath;

    public void Info(string module, string message) => Write(new LogEntry(DateTimeOffset.Now, LogLevel.Info, module, message));

    public void Warning(string module, string message) => Write(new LogEntry(DateTimeOffset.Now, LogLevel.Warning, module, message));

    public void Error(string module, string message, Exception exception) =>
        Write(new LogEntry(DateTimeOffset.Now, LogLevel.Error, module, message, exception));

    private void Write(LogEntry entry)
    {
        try
        {
            lock (_fileLock)
            {
                File.AppendAllText(LogFilePath, entry.ToDisplayLine() + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // Logging is called from error paths; a log file that cannot be written must not
            // turn into a second failure there. The entry still reaches the activity log.
        }
        catch (UnauthorizedAccessException)
        {
            // As above.
        }

        EntryLogged?.Invoke(this, entry);
    }
}
