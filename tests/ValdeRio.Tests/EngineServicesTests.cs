/*
 * Exercises the engine's services the way the program resolves them. Each test builds a real
 * service provider over files in its own temporary folder, then checks the config, manifest, log,
 * status and rule services through their interfaces. A second provider built over the same files
 * reads back what the first one saved. Dispose frees the provider and deletes the folder once the
 * test ends.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using Xunit;

namespace ValdeRio.Tests;

public sealed class EngineServicesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets its own empty
    /// folder and its own provider.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("valderio-").FullName;
    private readonly ServiceProvider _services;

    public EngineServicesTests() => _services = Build();

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private string FilePath(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Puts the config, log and manifest files inside the test folder. Calling this again builds a
    /// second, separate set of services over those same files.
    /// </summary>
    private ServiceProvider Build() => new ServiceCollection()
        .AddValdeRioEngine(FilePath("config.json"), FilePath("ValdeRio.log"), FilePath("manifest.json"))
        .BuildServiceProvider();

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    [Fact]
    public async Task Config_round_trips_through_its_file_and_is_not_current_before_a_load()
    {
        var config = Get<IConfigService>();
        // Current throws until LoadAsync has run, so a caller must load before reading it.
        Assert.Throws<InvalidOperationException>(() => config.Current);

        var loaded = await config.LoadAsync();
        Assert.False(loaded.SetupCompleted);
        Assert.Empty(loaded.EnabledPlatforms);
        // With no file on disk yet, the load returns defaults: setup not completed, no platforms
        // enabled, and a cold threshold of 30 days.
        Assert.Equal(30, loaded.Placement.ColdAfterDays);

        loaded.SetupCompleted = true;
        loaded.SteamLibraries = [FilePath("lib")];
        loaded.Placement.OtherLibraries = OtherLibraryPolicy.Leave;
        await config.SaveAsync(loaded);

        // A fresh provider reads the file that SaveAsync wrote. After loading, Current is the very
        // object that LoadAsync returned.
        var again = Build().GetRequiredService<IConfigService>();
        var reread = await again.LoadAsync();
        Assert.Same(reread, again.Current);
        Assert.True(reread.SetupCompleted);
        Assert.Equal([FilePath("lib")], reread.SteamLibraries);
        Assert.Equal(OtherLibraryPolicy.Leave, reread.Placement.OtherLibraries);
    }

    [Fact]
    public async Task A_pin_is_saved_and_removed_and_a_clone_leaves_current_alone()
    {
        var config = Get<IConfigService>();
        await config.LoadAsync();

        await config.SaveGameOverrideAsync("Portal", new GameOverride { PreferredDrive = "E:" }, default);
        // The override saved under "Portal" is read back from PerGameOverrides under "portal".
        Assert.Equal("E:", config.Current.PerGameOverrides["portal"].PreferredDrive);
        Assert.Contains("Portal", File.ReadAllText(config.ConfigFilePath));

        // Passing null removes the override entirely, leaving the dictionary empty.
        await config.SaveGameOverrideAsync("Portal", null, default);
        Assert.Empty(config.Current.PerGameOverrides);

        // Changes made to the clone's nested rules and to its drive list do not reach Current,
        // which keeps a 50 GB minimum and no drives.
        var clone = config.Current.Clone();
        clone.DriveRules.MinimumFreeGB = 7;
        clone.Drives.Add(new DriveTarget { Path = "E:\\ValdeRio" });
        Assert.Equal(50, config.Current.DriveRules.MinimumFreeGB);
        Assert.Empty(config.Current.Drives);
    }

    [Fact]
    public async Task A_manifest_change_is_saved_and_announced_and_an_unknown_path_refused()
    {
        var manifest = Get<IHydraManifestService>();
        await manifest.LoadAsync();
        var game = FilePath("Games/Portal");
        // The game is added before the handler is attached, so only the later update is counted.
        await manifest.ChangeAsync(m => m.Games.Add(new ManifestGameEntry { Name = "Portal", VirtualPath = game }), default);
        var changes = 0;
        manifest.ManifestChanged += (_, _) => changes++;

        // Found as the main window writes it: with a trailing separator and in another case.
        await manifest.UpdateAsync(game.ToUpperInvariant() + Path.DirectorySeparatorChar, entry => entry.Managed = false, default);
        // The update found the entry despite the different case and the trailing separator, and it
        // raised ManifestChanged exactly once.
        Assert.Equal(1, changes);

        var again = Build().GetRequiredService<IHydraManifestService>();
        await again.LoadAsync();
        // A second provider loads the file and sees the single game, now marked as not managed, so
        // the update was saved.
        Assert.False(Assert.Single(again.Current.Games).Managed);

        // A path with no entry throws KeyNotFoundException and raises no event, so the count stays
        // at one.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manifest.UpdateAsync(FilePath("Games/Other"), entry => entry.Managed = true, default));
        Assert.Equal(1, changes);
    }

    [Fact]
    public void The_log_writes_one_display_line_to_its_file_and_raises_it()
    {
        var logger = Get<IHydraLogger>();
        LogEntry? raised = null;
        logger.EntryLogged += (_, entry) => raised = entry;

        // The exception message contains a newline on purpose, to check how the line is written.
        logger.Error("Mover", "Copying Portal failed.", new IOException("The disk is full.\nE: has 0 bytes free."));

        var line = Assert.Single(File.ReadAllLines(logger.LogFilePath));
        Assert.Equal(raised!.ToDisplayLine(), line);
        // The file gets exactly one line, identical to the entry's display line. It holds date and
        // time, the level padded with spaces, the source in brackets, the message, and the
        // exception message in parentheses with the newline turned into a space.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Error +\[Mover\] Copying Portal failed\. \(The disk is full\. E: has 0 bytes free\.\)$", line);
    }

    [Fact]
    public void A_dismissed_error_is_not_reported_again()
    {
        var status = Get<IStatusService>();
        var reported = new List<HydraError>();
        status.ErrorReported += (_, error) => reported.Add(error);

        status.ReportError(new HydraError("E: is not connected.", null));
        status.ClearError();
        // After ClearError, the same message is not raised again. A different message still is, so
        // the list holds each message once.
        status.ReportError(new HydraError("E: is not connected.", null));
        status.ReportError(new HydraError("F: is full.", null));

        Assert.Equal(["E: is not connected.", "F: is full."], reported.Select(error => error.Message));
    }

    [Fact]
    public async Task Rules_come_from_the_config_and_stay_until_invalidated()
    {
        var config = Get<IConfigService>();
        var rules = Get<IRuleResolver>();
        var next = await config.LoadAsync();
        // Two drives are given in different letter cases, and "E:" is excluded. Only D: is left as
        // a target, so the exclusion matches the e:\ drive by its key.
        next.Drives = [new DriveTarget { Path = "D:\\ValdeRio" }, new DriveTarget { Path = "e:\\ValdeRio" }];
        next.DriveRules.ExcludeDrives = ["E:"];
        next.Placement.ColdAfterDays = 10;
        await config.SaveAsync(next);
        await config.LoadAsync();

        Assert.Equal(["D:"], rules.Targets.Select(target => target.DriveKey));
        // A null date counts as hot. With a ten-day threshold, a date nine days ago is hot and one
        // eleven days ago is cold.
        Assert.True(rules.IsHot(null));
        Assert.True(rules.IsHot(DateTimeOffset.UtcNow.AddDays(-9)));
        Assert.False(rules.IsHot(DateTimeOffset.UtcNow.AddDays(-11)));

        await config.SaveGameOverrideAsync("Portal", new GameOverride { PreferredDrive = "d:\\" }, default);
        // The resolver keeps what it read when Targets was first used. An override saved
        // afterwards is not seen until Invalidate runs; after that, "d:\\" comes back as the key
        // "D:".
        Assert.Null(rules.PinnedDrive("Portal"));
        rules.Invalidate();
        Assert.Equal("D:", rules.PinnedDrive("Portal"));
    }
}
