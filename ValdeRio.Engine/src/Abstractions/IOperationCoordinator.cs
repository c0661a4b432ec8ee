using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>Runs game work one operation at a time; later ones wait their turn.</summary>
public interface IOperationCoordinator
{
    bool IsBusy { get; }

    bool IsCancelling { get; }

    /// <summary>The running operation's name; null when idle.</summary>
    string? CurrentOperation { get; }

    /// <summary>Cancels the running operation at its next safe point.</summary>
    void Cancel();

    /// <summary>Runs <paramref name="work"/> once the ones before it are done; throws <see cref="OperationCanceledException"/> when cancelled.</summary>
    Task RunAsync(string name, Func<CancellationToken, Task> work);

    /// <summary>Returns when idle or when <paramref name="timeout"/> has passed.</summary>
    Task WaitForIdleAsync(TimeSpan timeout);

    /// <summary>Raised on each change of <see cref="IsBusy"/>.</summary>
    event EventHandler<OperationStateChangedEventArgs> StateChanged;
}
