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
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // "c:\games\x", "D:" and "d:/" all give the letter, here and on Windows alike.
        if (path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0]))
        {
            return char.ToUpperInvariant(path[0]) + ":";
        }

        if (OperatingSystem.IsWindows())
        {
            // A network path's key is its share, "\\server\share".
            return Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path) ?? string.Empty);
        }

        // Elsewhere a drive is a mounted volume: the deepest mount point holding the path.
        var full = Path.GetFullPath(path);
        return DriveInfo.GetDrives()
                   .Select(drive => drive.Name)
                   .Where(root => full == root || full.StartsWith(Path.TrimEndingDirectorySeparator(root) + '/', StringComparison.Ordinal))
                   .MaxBy(root => root.Length)
               ?? Path.GetPathRoot(full)!;
    }
}
