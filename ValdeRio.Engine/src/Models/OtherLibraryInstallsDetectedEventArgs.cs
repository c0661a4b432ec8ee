namespace ValdeRio.Engine.Models;

/// <summary>Games found in a Steam library that is not the launcher's install folder.</summary>
public sealed class OtherLibraryInstallsDetectedEventArgs(IReadOnlyList<string> libraries, IReadOnlyList<DetectedInstall> installs) : EventArgs
{
    public IReadOnlyList<string> Libraries { get; } = libraries;

    public IReadOnlyList<DetectedInstall> Installs { get; } = installs;
}
