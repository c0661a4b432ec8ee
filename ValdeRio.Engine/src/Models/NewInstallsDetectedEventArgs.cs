namespace ValdeRio.Engine.Models;

/// <summary>Games found sitting on the home drive, waiting for a yes.</summary>
public sealed class NewInstallsDetectedEventArgs(IReadOnlyList<DetectedInstall> installs) : EventArgs
{
    public IReadOnlyList<DetectedInstall> Installs { get; } = installs;
}
