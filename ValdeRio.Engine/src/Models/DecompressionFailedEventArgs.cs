namespace ValdeRio.Engine.Models;

/// <summary>A compressed game was played again and could not be decompressed.</summary>
public sealed class DecompressionFailedEventArgs(string virtualPath, string name, string driveKey, string problem) : EventArgs
{
    public string VirtualPath { get; } = virtualPath;

    public string Name { get; } = name;

    public string DriveKey { get; } = driveKey;

    /// <summary>What went wrong, in words.</summary>
    public string Problem { get; } = problem;
}
