/*
 * Per-session file and byte totals, starting from Empty.
 */
namespace ValdeRio.Engine.Models;

/// <summary>What moved this session.</summary>
public sealed record WorkSummary(int FilesMoved, long BytesMoved, int FilesRestored, long BytesRestored)
{
    public static WorkSummary Empty { get; } = new(0, 0, 0, 0);

    /// <summary>
    /// Only the file counts decide activity; bytes are not checked.
    /// </summary>
    public bool HasActivity => FilesMoved > 0 || FilesRestored > 0;
}
