namespace ValdeRio.UI.Services;

/// <summary>Tells the operations the person started from the ones the engine runs by itself.</summary>
public interface IUserOperationTracker
{
    /// <summary>Marks the named operation as the person's until the result is disposed.</summary>
    IDisposable Track(string operationName);

    bool IsUserFacing(string? operationName);
}
