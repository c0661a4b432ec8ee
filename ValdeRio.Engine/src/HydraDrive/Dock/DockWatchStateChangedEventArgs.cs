namespace ValdeRio.Engine.HydraDrive.Dock;

public sealed class DockWatchStateChangedEventArgs(DockWatchState state, string? failure) : EventArgs
{
    public DockWatchState State { get; } = state;

    /// <summary>Set only when the source went <see cref="DockWatchState.Errored"/>.</summary>
    public string? Failure { get; } = failure;
}
