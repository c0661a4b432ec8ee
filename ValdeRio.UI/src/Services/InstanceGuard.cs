using System.Threading;

namespace ValdeRio.UI.Services;

/// <summary>
/// Keeps one copy of ValdeRio running per Windows session: a named mutex is the lock, and two
/// named events carry the "show your window" and "exit" requests from a later copy to it.
/// </summary>
public sealed class InstanceGuard : IDisposable
{
    private const string MutexName = @"Local\ValdeRio.Instance";
    private const string ShowEventName = @"Local\ValdeRio.Show";
    private const string ExitEventName = @"Local\ValdeRio.Exit";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _exit;
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _listener;

    private InstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
        // The events exist from the moment the lock is held, so a signal sent before the
        // listener starts stays set and is answered once it does.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
    }

    /// <summary>Takes the lock, or returns null when another copy holds it.</summary>
    public static InstanceGuard? TryAcquire()
    {
        var mutex = new Mutex(false, MutexName);
        try
        {
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return null;
            }
        }
        catch (AbandonedMutexException)
        {
            // A copy that ended without letting go; the lock is now this one's.
        }
        return new InstanceGuard(mutex);
    }

    /// <summary>Asks the running copy to show its window. False when none is running.</summary>
    public static bool TrySignalShow() => TrySignal(ShowEventName);

    /// <summary>Asks the running copy to exit. False when none is running.</summary>
    public static bool TrySignalExit() => TrySignal(ExitEventName);

    /// <summary>
    /// Waits until no copy holds the lock. True when it was let go (or never held) within the
    /// timeout.
    /// </summary>
    public static bool WaitForExit(TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(MutexName, out var mutex))
        {
            return true;
        }
        using (mutex)
        {
            try
            {
                if (!mutex.WaitOne(timeout))
                {
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // The holder ended without releasing it; it has let go all the same.
            }
            mutex.ReleaseMutex();
            return true;
        }
    }

    /// <summary>Answers the show and exit signals on a background thread.</summary>
    public void StartSignalListener(Action onShow, Action onExit)
    {
        _listener = new Thread(() =>
        {
            WaitHandle[] handles = [_stop, _show, _exit];
            while (true)
            {
                switch (WaitHandle.WaitAny(handles))
                {
                    case 0:
                        return;
                    case 1:
                        onShow();
                        break;
                    default:
                        onExit();
                        break;
                }
            }
        })
        {
            IsBackground = true,
            Name = "ValdeRio instance signals",
        };
        _listener.Start();
    }

    /// <summary>Stops listening and lets go of the lock; called on the thread that took it.</summary>
    public void Dispose()
    {
        _stop.Set();
        _listener?.Join();
        _show.Dispose();
        _exit.Dispose();
        _stop.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    private static bool TrySignal(string name)
    {
        if (!EventWaitHandle.TryOpenExisting(name, out var signal))
        {
            return false;
        }
        using (signal)
        {
            return signal.Set();
        }
    }
}
