/*
 * Tests the dock watcher and the local USB hub source without hardware. Controller feeds the
 * watcher a fixed queue of topology documents through a fake HttpMessageHandler, then fails every
 * request. Tree returns a fixed list of USB hubs to the probe. Each test starts a source polling
 * every 5 ms, waits up to 10 s for an event, stops the source and checks what was recorded.
 */
using System.Net;
using System.Text;
using ValdeRio.Engine.HydraDrive.Dock;
using ValdeRio.Engine.HydraDrive.Dock.StandIn;
using Xunit;

namespace ValdeRio.Tests;

public class DockTests
{
    /// <summary>
    /// Two healthy drives, A and B, placed into bays as JSON text.
    /// </summary>
    private const string A = """{"model":"A","health":"good"}""", B = """{"model":"B","health":"good"}""";

    /// <summary>
    /// A connected USB dock with base block "D" whose bays are the given list. The extender text,
    /// with its leading comma, appends another block. With $$$, single and double braces stay
    /// literal and {{{ }}} interpolates.
    /// </summary>
    private static string Dock(string bays, string extender = "") =>
        $$$"""{"connected":true,"dockId":"D","link":{"kind":"usb"},"blocks":[{"blockId":"D","kind":"base","bays":[{{{bays}}}]}{{{extender}}}],"storage":{"drives":1,"freeBytes":1,"capacityBytes":2}}""";

    /// <summary>Serves the next document on every poll; once they run out the controller stops answering.</summary>
    private sealed class Controller(Queue<string> documents) : HttpMessageHandler
    {
        /// <summary>
        /// Once the queue is empty every request throws, which is how the first test reaches the
        /// errored state.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            documents.TryDequeue(out var document)
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(document, Encoding.UTF8, "application/json") })
                : throw new HttpRequestException("Connection refused");
    }

    private sealed class Tree(IReadOnlyList<UsbHub> hubs) : WindowsUsbTreeReader
    {
        public override IReadOnlyList<UsbHub> Read() => hubs;
    }

    [Fact]
    public async Task Watcher_reports_what_changed_between_polls_and_errs_when_the_controller_goes_silent()
    {
        // An empty extender on the left of base D.
        var extender = """,{"blockId":"X","kind":"extender","face":"left","parentBlockId":"D","bays":[]}""";
        var controller = new Controller(new Queue<string>(
        [
            Dock("null," + A),
            Dock(B + "," + A),
            Dock(B + ",null"),
            Dock(B + ",null", extender),
            Dock(B.Replace("good", "warning") + ",null", extender),
            """{"connected":false}""",
        ]));
        var watcher = new DockWatcher(new DockTopologyClient(new HttpClient(controller))) { Interval = TimeSpan.FromMilliseconds(5) };
        var seen = new List<string>();
        var errored = new TaskCompletionSource();
        // Each change is written as its kind, then the drive model and bay index when there is a
        // drive: "DriveInsertedA1" is A in bay index 1.
        watcher.TopologyChanged += (_, e) => seen.Add(string.Join(" ", e.Changes.Select(c => $"{c.Kind}{c.Drive?.Model}{(c.Drive is null ? "" : c.BayIndex)}")));
        watcher.StateChanged += (_, e) =>
        {
            if (e.State == DockWatchState.Errored) errored.TrySetResult();
        };

        watcher.Start(new Uri("http://127.0.0.1:5181/"));
        await errored.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await watcher.StopAsync();

        // First poll: hardware and base attached with A in bay 1. Then B fills bay 0, A leaves,
        // the extender attaches, B turns to warning, and the dock disconnects. The next request
        // throws.
        Assert.Equal(
        [
            "HardwareAttached BlockAttached DriveInsertedA1",
            "DriveInsertedB0",
            "DriveRemovedA1",
            "BlockAttached",
            "HealthChangedB0",
            "Disconnected",
        ], seen);
        // After the error and StopAsync, the thrown message is kept and the state is back to Off.
        Assert.Equal("Connection refused", watcher.LastFailure);
        Assert.Equal(DockWatchState.Off, watcher.State);
    }

    [Fact]
    public async Task Picked_hub_stands_in_as_the_base_with_a_drive_a_bay()
    {
        // A root hub with no drives and a hub with two ids and two drives.
        var tree = new Tree(
        [
            new UsbHub("USB Root Hub", [@"USB\ROOT_HUB30"], []),
            new UsbHub("Generic USB Hub", [@"USB\VID_05E3&PID_0610&REV_9226", @"USB\VID_05E3&PID_0610"], ["Stick", "SSD"]),
        ]);
        var source = new LocalDockSource { Interval = TimeSpan.FromMilliseconds(5) };
        var first = new TaskCompletionSource<DockTopologyChangedEventArgs>();
        source.TopologyChanged += (_, e) => first.TrySetResult(e);

        // Settings saves the ids as the reader gave them; the probe finds the hub in any order and case.
        source.Start(new UsbStandInDockProbe(UsbStandInLayout.Standard([@"usb\vid_05e3&pid_0610", @"USB\VID_05E3&PID_0610&REV_9226"]), tree));
        var dock = (await first.Task.WaitAsync(TimeSpan.FromSeconds(10))).Current;
        await source.StopAsync();

        // List reports each hub's name with its drive count.
        Assert.Equal(["Generic USB Hub 2", "USB Root Hub 0"], UsbStandInHubs.List(tree.Read()).Select(h => $"{h.Name} {h.Drives}").Order());
        Assert.True(dock.Connected);
        var block = Assert.Single(dock.Blocks);
        Assert.Equal(DockBlockKind.Base, block.Kind);
        // The picked hub's drives fill the base's bays in order.
        Assert.Equal(["Stick", "SSD"], block.Bays.Select(d => d!.Model));
        Assert.Equal(2, dock.Storage.Drives);
        Assert.Equal(DockWatchState.Off, source.State);
        // Given only one of the hub's two ids, the probe reports no dock connected.
        Assert.False(new UsbStandInDockProbe(UsbStandInLayout.Standard([@"USB\VID_05E3&PID_0610"]), tree).Read().Connected);
    }
}
