using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

/// <summary>Starts, stops and reloads the background work.</summary>
public interface IEngineController
{
    bool IsRunning { get; }

    void RequestStart();

    void RequestStop();

    /// <summary>Reloads configuration and manifest and restarts a running engine on them.</summary>
    void RequestReload();

    /// <summary>Raised only when <see cref="IsRunning"/> really changes.</summary>
    event EventHandler<EngineStateChangedEventArgs> StateChanged;

    /// <summary>Raised on every reload.</summary>
    event EventHandler ConfigurationReloaded;
}
