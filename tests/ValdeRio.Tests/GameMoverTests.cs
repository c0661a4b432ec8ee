/*
 * Drives GameMover end to end on real folders inside a temporary directory. A small game is stored
 * on one target, moved to a second, and brought home, with the link, manifest entry, progress
 * events and work totals checked after each step. SetUpAsync must run first in every test: it
 * wires the real engine, sets the free-space reserve, writes the game files, records the game in
 * the manifest and subscribes to the status events. The other tests check a cancel partway
 * through, a target below its reserve, and a folder that refuses links, each leaving the game
 * whole at home.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using Xunit;

namespace ValdeRio.Tests;

public sealed class GameMoverTests : IDisposable
{
    /// <summary>
    /// Three files of 1 MiB plus the one-byte hidden file: 3 × 1,048,576 + 1 = 3,145,729 bytes.
    /// </summary>
    private const long GameBytes = 3 * (1 << 20) + 1;
    private readonly string _dir = Directory.CreateTempSubdirectory("valderio-mover-").FullName;
    /// <summary>
    /// Every MoveChanged value in the order it arrived, where a null marks the end of a move.
    /// </summary>
    private readonly List<MoveProgress?> _moves = [];
    private ServiceProvider? _services;
    /// <summary>
    /// The most recent WorkChanged value, starting as Empty.
    /// </summary>
    private WorkSummary _work = WorkSummary.Empty;

    public void Dispose()
    {
        _services?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private string At(string relative) => Path.Combine(_dir, relative);

    private string Home => At("home/Game");

    private DriveTarget Target(string name) => new() { Path = At(name) };

    /// <summary>
    /// Read from the manifest on every use, so the status and drive that the mover sets are seen.
    /// </summary>
    private ManifestGameEntry Entry => Assert.Single(_services!.GetRequiredService<IHydraManifestService>().Current.Games);

    /// <summary>A game of three 1 MiB files and a hidden one, recorded at home, so a copy reports progress in steps.</summary>
    private async Task<GameMover> SetUpAsync(long minimumFreeGB = 0, IJunctionService? links = null)
    {
        var collection = new ServiceCollection().AddValdeRioEngine(At("config.json"), At("ValdeRio.log"), At("manifest.json"));
        // The replacement link service is registered after the engine's own, and resolving a
        // single service takes the last registration, so the mover gets this one.
        if (links is not null)
        {
            collection.AddSingleton(links);
        }

        _services = collection.BuildServiceProvider();
        var config = _services.GetRequiredService<IConfigService>();
        var next = await config.LoadAsync();
        // The reserve is saved and then loaded again, so Current carries the new value when the
        // mover reads its rules.
        next.DriveRules.MinimumFreeGB = minimumFreeGB;
        await config.SaveAsync(next);
        await config.LoadAsync();

        Directory.CreateDirectory(At("home/Game/data"));
        for (var i = 0; i < 3; i++)
        {
            // Each file is filled with its own index byte, so AssertGameIn can tell a whole copy
            // from mixed-up or truncated files.
            File.WriteAllBytes(At($"home/Game/data/{i}.bin"), Enumerable.Repeat((byte)i, 1 << 20).ToArray());
        }

        // A dot-file beside the data folder checks that such files travel with the game too.
        File.WriteAllText(At("home/Game/.hidden"), "x");
        var manifest = _services.GetRequiredService<IHydraManifestService>();
        await manifest.LoadAsync();
        await manifest.ChangeAsync(m => m.Games.Add(new ManifestGameEntry { Name = "Game", VirtualPath = Home }), default);

        var status = _services.GetRequiredService<IStatusService>();
        status.MoveChanged += (_, move) => _moves.Add(move);
        status.WorkChanged += (_, work) => _work = work;
        return _services.GetRequiredService<GameMover>();
    }

    private static void AssertGameIn(string folder)
    {
        Assert.Equal("x", File.ReadAllText(Path.Combine(folder, ".hidden")));
        for (var i = 0; i < 3; i++)
        {
            Assert.All(File.ReadAllBytes(Path.Combine(folder, "data", $"{i}.bin")), b => Assert.Equal((byte)i, b));
        }

        // Exactly four files, so nothing extra was left in the folder.
        Assert.Equal(4, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
    }

    /// <summary>One move's events: from 0 up to 100 by bytes copied, then null.</summary>
    private void AssertMoveReported(MoveKind kind, string drive)
    {
        // The last event must be null, closing the move.
        Assert.Null(_moves[^1]);
        var steps = _moves[..^1].Select(move => move!).ToList();
        // Every step before the null names the move kind, the game's home path and the drive key
        // of the target.
        Assert.All(steps, move => Assert.Equal((kind, Home, DriveRules.NormalizeDriveKey(drive)), (move.Kind, move.VirtualPath, move.TargetDriveKey)));
        Assert.Equal(0, steps[0].Percent);
        Assert.Equal(100, steps[^1].Percent);
        // More than three steps with percents that never go down show that progress advanced as
        // the 1 MiB files were copied.
        Assert.True(steps.Count > 3);
        Assert.Equal(steps.Select(move => move.Percent).Order(), steps.Select(move => move.Percent));
        // Clears the recorded events so the next move is checked on its own.
        _moves.Clear();
    }

    [Fact]
    public async Task A_game_is_stored_relocated_and_brought_home_whole()
    {
        var mover = await SetUpAsync();

        Assert.True(await mover.StoreAsync(Entry, Target("a"), default));
        // After storing, the home path is a link to a/Game, and the game files read correctly
        // through it.
        Assert.Equal(At("a/Game"), new DirectoryInfo(Home).LinkTarget);
        AssertGameIn(Home);
        // Only the game's folder remains under home, so no leftover or temporary folder sits
        // beside it.
        Assert.Equal([Home], Directory.GetDirectories(At("home")));
        Assert.Equal((GameStatus.Stored, DriveRules.NormalizeDriveKey(At("a")), GameBytes), (Entry.Status, Entry.StoredDriveKey, Entry.SizeDistribution.TotalBytes));
        AssertMoveReported(MoveKind.Store, At("a"));

        // Storing a game that is already stored elsewhere is reported as a relocation, and the
        // copy on the first target is removed.
        Assert.True(await mover.StoreAsync(Entry, Target("b"), default));
        Assert.Equal(At("b/Game"), new DirectoryInfo(Home).LinkTarget);
        Assert.False(Directory.Exists(At("a/Game")));
        AssertMoveReported(MoveKind.Relocate, At("b"));

        // Bringing the game home replaces the link with a real folder, deletes b/Game and clears
        // the stored drive. Its progress is reported against the home path itself.
        Assert.True(await mover.BringHomeAsync(Entry, default));
        Assert.Null(new DirectoryInfo(Home).LinkTarget);
        AssertGameIn(Home);
        Assert.Equal([Home], Directory.GetDirectories(At("home")));
        Assert.False(Directory.Exists(At("b/Game")));
        Assert.Equal((GameStatus.Managed, null), (Entry.Status, Entry.StoredDriveKey));
        AssertMoveReported(MoveKind.PromoteToHome, Home);

        Assert.Equal(new WorkSummary(8, 2 * GameBytes, 4, GameBytes), _work);
    }

    [Fact]
    public async Task A_cancel_midway_leaves_the_original_untouched_and_no_copy()
    {
        var mover = await SetUpAsync();
        using var cancel = new CancellationTokenSource();
        // Cancels on the first event above 0 percent, so the copy is stopped after some bytes have
        // already moved.
        _services!.GetRequiredService<IStatusService>().MoveChanged += (_, move) =>
        {
            if (move is { Percent: > 0 })
            {
                cancel.Cancel();
            }
        };

        // Cancellation comes out as an exception, not as a false result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => mover.StoreAsync(Entry, Target("a"), cancel.Token));

        // Home is still a real folder holding the whole game, the target folder is empty, the
        // status stays Managed, the last event is still a closing null, and the work summary is
        // Empty.
        Assert.Null(new DirectoryInfo(Home).LinkTarget);
        AssertGameIn(Home);
        Assert.Empty(Directory.GetFileSystemEntries(At("a")));
        Assert.Equal([Home], Directory.GetDirectories(At("home")));
        Assert.Equal(GameStatus.Managed, Entry.Status);
        Assert.Null(_moves[^1]);
        Assert.Equal(WorkSummary.Empty, _work);
    }

    [Fact]
    public async Task A_target_without_room_above_its_reserve_refuses_before_copying()
    {
        // A reserve of ten million GB is more than the target's disk holds, so the room check
        // fails.
        var mover = await SetUpAsync(minimumFreeGB: 10_000_000);

        // The store returns false with no target folder, no link, no progress events and no
        // Blocked reason.
        Assert.False(await mover.StoreAsync(Entry, Target("a"), default));

        Assert.False(Directory.Exists(At("a/Game")));
        Assert.Null(new DirectoryInfo(Home).LinkTarget);
        Assert.Empty(_moves);
        Assert.Null(Entry.Blocked);
    }

    [Fact]
    public async Task A_folder_that_refuses_links_leaves_the_game_home_with_a_reason()
    {
        var mover = await SetUpAsync(links: new RefusingLinks());

        Assert.False(await mover.StoreAsync(Entry, Target("a"), default));

        // The link service's problem text is kept on the entry as Blocked. The status stays
        // Managed, the game stays at home, and no copy is left on the target.
        Assert.Equal("Only an administrator may add links here.", Entry.Blocked);
        Assert.Equal(GameStatus.Managed, Entry.Status);
        AssertGameIn(Home);
        Assert.False(Directory.Exists(At("a/Game")));
    }

    /// <summary>Stands in for a folder that refuses links, which the root user of the test machine cannot make.</summary>
    private sealed class RefusingLinks : IJunctionService
    {
        /// <summary>
        /// Every member refuses: the checks answer no, and CreateLink and RemoveLink throw
        /// UnauthorizedAccessException.
        /// </summary>
        public bool CanCreateLinks(string folder) => false;

        public string LinkProblem(string folder) => "Only an administrator may add links here.";

        public void CreateLink(string linkPath, string targetPath) => throw new UnauthorizedAccessException();

        public string? ReadLink(string path) => null;

        public void RemoveLink(string linkPath) => throw new UnauthorizedAccessException();
    }
}
