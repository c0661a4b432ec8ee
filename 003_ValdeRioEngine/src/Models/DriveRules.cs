namespace ValdeRio.Engine.Models;

/// <summary>The one place drive keys are made, so every part compares them the same way.</summary>
public static class DriveRules
{
    /// <summary>
    /// A path's drive key: "C:" (upper-case letter and colon) on Windows-style paths, the volume
    /// root elsewhere, and "" for a blank path.
    /// </summary>
    public static string NormalizeDriveKey(string path)
    {
        throw new NotImplementedException();
    }
}
