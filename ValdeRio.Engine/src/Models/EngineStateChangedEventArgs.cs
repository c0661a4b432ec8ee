namespace ValdeRio.Engine.Models;

public sealed class EngineStateChangedEventArgs(bool isRunning) : EventArgs
{
    public bool IsRunning { get; } = isRunning;
}
