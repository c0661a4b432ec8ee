/*
 * Tests the operation coordinator as the program's engine registration builds it. They check that
 * queued operations run one at a time in the order given and that each one raises a busy change
 * and then an idle change. They also check that Cancel reaches the running delegate's token and
 * ends its task with a cancellation, and that waiting for idle returns after its timeout while the
 * operation keeps running.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using Xunit;

namespace ValdeRio.Tests;

public sealed class OperationCoordinatorTests
{
    /// <summary>
    /// Each call builds its own service provider, so every test gets a coordinator of its own with
    /// no operation queued.
    /// </summary>
    private static IOperationCoordinator Create() => new ServiceCollection()
        .AddValdeRioEngine("config.json", "ValdeRio.log", "manifest.json")
        .BuildServiceProvider()
        .GetRequiredService<IOperationCoordinator>();

    [Fact]
    public async Task Queued_operations_run_one_after_the_other_in_order()
    {
        var operations = Create();
        var busy = new List<bool>();
        operations.StateChanged += (_, args) => busy.Add(args.IsBusy);
        var releaseFirst = new TaskCompletionSource();
        var order = new List<string>();

        // The first delegate waits on releaseFirst, so it is still running when the second is
        // queued, and the second must not start until it ends.
        var first = operations.RunAsync("First", async _ => { order.Add("first starts"); await releaseFirst.Task; order.Add("first ends"); });
        var second = operations.RunAsync("Second", _ => { order.Add("second starts"); return Task.CompletedTask; });

        // While the first operation runs, CurrentOperation names it and not the queued one.
        Assert.Equal("First", operations.CurrentOperation);
        Assert.True(operations.IsBusy);
        releaseFirst.SetResult();
        await Task.WhenAll(first, second);

        Assert.Equal(["first starts", "first ends", "second starts"], order);
        // Each operation reports busy when it starts and idle when it ends, so two operations in
        // turn give true, false, true, false.
        Assert.Equal([true, false, true, false], busy);
        Assert.Null(operations.CurrentOperation);
    }

    [Fact]
    public async Task Cancel_reaches_the_running_operation_and_its_caller()
    {
        var operations = Create();
        var started = new TaskCompletionSource();
        // The delegate sets started before it waits, so Cancel is only called once the operation
        // is actually running; the infinite delay can end only through the token.
        var run = operations.RunAsync("Storing Portal", async token => { started.SetResult(); await Task.Delay(Timeout.Infinite, token); });
        await started.Task;

        operations.Cancel();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, which is what
        // Task.Delay throws on cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(operations.IsBusy);
        Assert.False(operations.IsCancelling);
    }

    [Fact]
    public async Task Waiting_for_idle_returns_when_the_time_is_up()
    {
        var operations = Create();
        var never = new TaskCompletionSource();
        _ = operations.RunAsync("Endless", _ => never.Task);

        var waited = System.Diagnostics.Stopwatch.StartNew();
        await operations.WaitForIdleAsync(TimeSpan.FromMilliseconds(200));

        // The lower bound allows for timer jitter under the 200 ms timeout, and the upper bound
        // fails the test if the wait had gone on until idle.
        Assert.InRange(waited.ElapsedMilliseconds, 150, 5000);
        Assert.True(operations.IsBusy);
        // Completing the endless operation lets it finish rather than run on past the test.
        never.SetResult();
    }
}
