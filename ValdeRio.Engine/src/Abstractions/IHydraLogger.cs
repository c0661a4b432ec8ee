using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>The app's own log file; entries are also raised for the activity log.</summary>
public interface IHydraLogger
{
    void Info(string module, string message);

    void Warning(string module, string message);

    void Error(string module, string message, Exception exception);

    string LogFilePath { get; }

    /// <summary>May be raised on any thread.</summary>
    event EventHandler<LogEntry> EntryLogged;
}
