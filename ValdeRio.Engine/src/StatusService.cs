using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// What the engine is doing, for the main window. State is changed under a lock and the events
/// are raised after it, so a handler can call back in without deadlocking.
/// </summary>
public sealed class StatusService : IStatusService
{
    private readonly Lock _lock = new();
    private HydraError? _shownError;
    private HydraError? _dismissedError;
    private WorkSummary _work = WorkSummary.Empty;
    private MoveProgress? _currentMove;

    public event EventHandler<StatusUpdate>? StatusChanged;

    public event EventHandler<ProgressUpdate>? ProgressChanged;

    public event EventHandler<HydraError>? ErrorReported;

    public event EventHandler<WorkSummary>? WorkChanged;

    public event EventHandler<MoveProgress?>? MoveChanged;

    public MoveProgress? CurrentMove
    {
        get { lock (_lock) return _currentMove; }
    }

    public void SetStatus(string module, string message) => StatusChanged?.Invoke(this, new StatusUpdate(module, message));

    public void ReportProgress(ProgressUpdate progress) => ProgressChanged?.Invoke(this, progress);

    public void ReportError(HydraError error)
    {
        lock (_lock)
        {
            // The person dismissed this very error; a pass that fails the same way again does not
            // bring the banner back.
            if (error == _dismissedError)
            {
                return;
            }

            _shownError = error;
        }

        ErrorReported?.Invoke(this, error);
    }

    public void ClearError()
    {
        lock (_lock)
        {
            _dismissedError = _shownError ?? _dismissedError;
            _shownError = null;
        }
    }

    public void ReportMove(MoveProgress? move)
    {
        lock (_lock)
        {
            _currentMove = move;
        }

        MoveChanged?.Invoke(this, move);
    }

    public void AddWork(int filesMoved, long bytesMoved, int filesRestored, long bytesRestored)
    {
        WorkSummary work;
        lock (_lock)
        {
            work = _work = new WorkSummary(
                _work.FilesMoved + filesMoved,
                _work.BytesMoved + bytesMoved,
                _work.FilesRestored + filesRestored,
                _work.BytesRestored + bytesRestored);
        }

        WorkChanged?.Invoke(this, work);
    }
}
