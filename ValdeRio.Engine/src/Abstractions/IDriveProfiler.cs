/*
 * Describes drives, either all of them or one drive's kind by key.
 */
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

public interface IDriveProfiler
{
    IReadOnlyList<DriveProfile> ProfileAll();

    DriveKind Classify(string driveKey);
}
