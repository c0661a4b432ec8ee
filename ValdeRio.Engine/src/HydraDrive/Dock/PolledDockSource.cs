namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>
/// What the controller watcher and the built-in USB dock share: both look at the dock again and again
/// and tell what changed since the last look, since neither a controller nor Windows' device list
/// tells on its own when a drive goes in.
/// </summary>
public abstract class PolledDockSource : IDockSource
{
    private CancellationTokenSource? _stop;
    private Task? _loop;

    /// <summary>The pause between looks.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(2);

    public DockTopology Topology { get; private set; } = DockTopology.Disconnected;

    public DockWatchState State { get; private set; }

    public string? LastFailure { get; private set; }

    public event EventHandler<DockTopologyChangedEventArgs>? TopologyChanged;

    public event EventHandler<DockWatchStateChangedEventArgs>? StateChanged;

    /// <summary>Stops looking and goes <see cref="DockWatchState.Off"/>; returns once the last look has ended.</summary>
    public async Task StopAsync()
    {
        if (_loop is null)
        {
            return;
        }
        _stop!.Cancel();
        await _loop.ConfigureAwait(false);
        _stop.Dispose();
        _loop = null;
        SetState(DockWatchState.Off, null);
    }

    /// <summary>Starts looking with <paramref name="look"/>; one look runs at a time, so a second start is refused.</summary>
    protected void Run(Func<CancellationToken, Task<DockTopology>> look)
    {
        if (_loop is not null)
        {
            throw new InvalidOperationException("The dock is already being watched; stop it first.");
        }
        _stop = new CancellationTokenSource();
        SetState(DockWatchState.Probing, null);
        var token = _stop.Token;
        _loop = Task.Run(() => LoopAsync(look, token));
    }

    private async Task LoopAsync(Func<CancellationToken, Task<DockTopology>> look, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var current = await look(token).ConfigureAwait(false);
                SetState(DockWatchState.Watching, null);
                var previous = Topology;
                Topology = current;
                var changes = Changes(previous, current);
                // A change of free space alone is still raised, so the card's figures stay true.
                if (changes.Count > 0 || current.Storage != previous.Storage)
                {
                    TopologyChanged?.Invoke(this, new DockTopologyChangedEventArgs(current, changes));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                SetState(DockWatchState.Errored, exception.Message);
            }
            await Task.Delay(Interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private void SetState(DockWatchState state, string? failure)
    {
        // Only a change is raised, so a controller that stays silent does not repeat itself every look.
        if (state == State && (failure is null || failure == LastFailure))
        {
            return;
        }
        State = state;
        LastFailure = failure ?? LastFailure;
        StateChanged?.Invoke(this, new DockWatchStateChangedEventArgs(state, failure));
    }

    /// <summary>
    /// The changes that turn <paramref name="before"/> into <paramref name="after"/>. A dock that was
    /// unplugged counts as having no blocks, so plugging it in reports every block and drive too.
    /// Drives are told apart by bay and model.
    /// </summary>
    private static List<DockChange> Changes(DockTopology before, DockTopology after)
    {
        var changes = new List<DockChange>();
        if (!after.Connected)
        {
            if (before.Connected)
            {
                changes.Add(new DockChange(DockChangeKind.Disconnected));
            }
            return changes;
        }
        if (!before.Connected)
        {
            changes.Add(new DockChange(DockChangeKind.HardwareAttached));
        }
        var had = before.Connected ? before.Blocks : [];
        changes.AddRange(had
            .Where(block => !after.Blocks.Any(b => b.BlockId == block.BlockId))
            .Select(block => new DockChange(DockChangeKind.BlockDetached, block)));

        foreach (var block in after.Blocks)
        {
            var was = had.FirstOrDefault(b => b.BlockId == block.BlockId);
            if (was is null)
            {
                changes.Add(new DockChange(DockChangeKind.BlockAttached, block));
            }
            for (var bay = 0; bay < Math.Max(block.Bays.Count, was?.Bays.Count ?? 0); bay++)
            {
                var then = bay < (was?.Bays.Count ?? 0) ? was!.Bays[bay] : null;
                var now = bay < block.Bays.Count ? block.Bays[bay] : null;
                if (then?.Model != now?.Model)
                {
                    if (then is not null)
                    {
                        changes.Add(new DockChange(DockChangeKind.DriveRemoved, block, then, bay));
                    }
                    if (now is not null)
                    {
                        changes.Add(new DockChange(DockChangeKind.DriveInserted, block, now, bay));
                    }
                }
                else if (now is not null && now.Health != then!.Health)
                {
                    changes.Add(new DockChange(DockChangeKind.HealthChanged, block, now, bay));
                }
            }
        }
        return changes;
    }
}
