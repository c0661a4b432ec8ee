using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Runs game work one operation at a time, in the order it was asked for. Each operation waits
/// for the one queued before it, so two never touch the same files at once.
/// </summary>
public sealed class OperationCoordinator : IOperationCoordinator
{
    private readonly Lock _lock = new();
    // Completes when the last operation queued so far has finished.
    private Task _tail = Task.CompletedTask;
    private string? _current;
    private CancellationTokenSource? _cancellation;
    private bool _cancelling;

    public event EventHandler<OperationStateChangedEventArgs>? StateChanged;

    public bool IsBusy
    {
        get { lock (_lock) return _current != null; }
    }

    public bool IsCancelling
    {
        get { lock (_lock) return _cancelling; }
    }

    public string? CurrentOperation
    {
        get { lock (_lock) return _current; }
    }

    public void Cancel()
    {
        CancellationTokenSource? cancellation;
        lock (_lock)
        {
            if (_cancelling || (cancellation = _cancellation) == null)
            {
                return;
            }

            _cancelling = true;
        }

        // Outside the lock: the work's cancellation callbacks run right here.
        cancellation.Cancel();
    }

    public async Task RunAsync(string name, Func<CancellationToken, Task> work)
    {
        Task before;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            before = _tail;
            _tail = done.Task;
        }

        try
        {
            await before.ConfigureAwait(false);

            // Not disposed: Cancel may still be cancelling it as the work ends, and a source with
            // no timer holds nothing that needs freeing.
            var cancellation = new CancellationTokenSource();
            lock (_lock)
            {
                _current = name;
                _cancellation = cancellation;
            }

            StateChanged?.Invoke(this, new OperationStateChangedEventArgs(true));
            try
            {
                await work(cancellation.Token).ConfigureAwait(false);
                // Work that finished without noticing the cancel is still reported as stopped, so
                // the caller knows the stop was asked for.
                cancellation.Token.ThrowIfCancellationRequested();
            }
            finally
            {
                lock (_lock)
                {
                    _current = null;
                    _cancellation = null;
                    _cancelling = false;
                }

                StateChanged?.Invoke(this, new OperationStateChangedEventArgs(false));
            }
        }
        finally
        {
            done.SetResult();
        }
    }

    public async Task WaitForIdleAsync(TimeSpan timeout)
    {
        Task tail;
        lock (_lock)
        {
            tail = _tail;
        }

        await Task.WhenAny(tail, Task.Delay(timeout)).ConfigureAwait(false);
    }
}
