namespace ValdeRio.Engine.HydraDrive.Dock;

public enum DriveHealth
{
    /// <summary>The dock says nothing about the drive. First, so a document that leaves it out means this.</summary>
    NotReported,
    Good,
    Warning,
    Failing,
}
