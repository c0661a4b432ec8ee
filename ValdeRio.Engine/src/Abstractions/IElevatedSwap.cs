using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>The last steps of a move, run in one process started as administrator.</summary>
public interface IElevatedSwap
{
    /// <summary>True only where the administrator step can run.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Renames <paramref name="originalPath"/> aside, puts a link to <paramref name="storedPath"/>
    /// in its place and removes the original; <paramref name="hold"/> is paused meanwhile.
    /// </summary>
    Task<bool> SwapAsync(string originalPath, string storedPath, FolderHold? hold, CancellationToken cancellationToken);
}
