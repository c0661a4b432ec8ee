using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>What the engine is doing, for the main window. Events arrive on worker threads.</summary>
public interface IStatusService
{
    event EventHandler<StatusUpdate> StatusChanged;

    event EventHandler<ProgressUpdate> ProgressChanged;

    event EventHandler<HydraError> ErrorReported;

    event EventHandler<WorkSummary> WorkChanged;

    /// <summary>Raised with null once a move has finished.</summary>
    event EventHandler<MoveProgress?> MoveChanged;

    MoveProgress? CurrentMove { get; }

    void SetStatus(string module, string message);

    void ReportProgress(ProgressUpdate progress);

    void ReportError(HydraError error);

    /// <summary>Clears the shown error; the same error is not reported again.</summary>
    void ClearError();

    /// <summary>Sets or (with null) ends the move in progress.</summary>
    void ReportMove(MoveProgress? move);

    /// <summary>Adds a finished move to the session's totals.</summary>
    void AddWork(int filesMoved, long bytesMoved, int filesRestored, long bytesRestored);
}
