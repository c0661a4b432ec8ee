namespace ValdeRio.UI.Services;

/// <summary>
/// Counts each name it tracks, so when the same operation is queued twice the first one to
/// finish does not unmark the other.
/// </summary>
public sealed class UserOperationTracker : IUserOperationTracker
{
    private readonly Dictionary<string, int> _running = new(StringComparer.Ordinal);

    public IDisposable Track(string operationName)
    {
        _running[operationName] = _running.GetValueOrDefault(operationName) + 1;
        return new Mark(this, operationName);
    }

    public bool IsUserFacing(string? operationName) =>
        operationName is not null && _running.ContainsKey(operationName);

    private void Release(string operationName)
    {
        var count = _running[operationName] - 1;
        if (count == 0)
        {
            _running.Remove(operationName);
        }
        else
        {
            _running[operationName] = count;
        }
    }

    private sealed class Mark(UserOperationTracker owner, string operationName) : IDisposable
    {
        public void Dispose() => owner.Release(operationName);
    }
}
