using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;
using ValdeRio.UI.Services;
using ValdeRio.UI.ViewModels;
using Xunit;

namespace ValdeRio.Tests;

/// <summary>Setup and Settings over the engine's own services, two Steam libraries in a temp folder and two drives besides home.</summary>
public sealed class OnboardingTests : IDisposable
{
    private static readonly TestSigner Signer = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("valderio-setup-").FullName;
    private readonly RecordingEngine _engine = new();

    private string Lib1 => Path.Combine(_root, "Steam");
    private string Lib2 => Path.Combine(_root, "Library2");
    private string ConfigPath => Path.Combine(_root, "config.json");

    public OnboardingTests()
    {
        // Each library holds only an empty steamapps folder and no games.
        Directory.CreateDirectory(Path.Combine(Lib1, "steamapps"));
        Directory.CreateDirectory(Path.Combine(Lib2, "steamapps"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Setup or Settings as the program builds them; an unconfigured copy finds a config file it cannot read.</summary>
    private async Task<T> OpenAsync<T>(bool paid = false, string? picked = null, bool configured = true) where T : notnull
    {
        // A paid copy holds a Core token bound to FixedHardware's id. A free copy holds none.
        var store = new MemoryLicenseStore { Token = paid ? Signer.Sign() : null };
        var server = StubHandler.Answering(500, "").Client();
        // The same manager backs both ILicenseManager and LicenseService, so the two always agree
        // on the token.
        var license = new LicenseManager(store, new FixedHardware(), server, Signer.Verifier);
        // The profiler treats the temp folder's drive as home. The recording engine counts start
        // requests instead of running anything.
        var services = new ServiceCollection()
            .AddValdeRioEngine(ConfigPath, Path.Combine(_root, "log.txt"), Path.Combine(_root, "manifest.json"))
            .AddValdeRioPlatforms()
            .AddSingleton<ILicenseManager>(license)
            .AddSingleton<ILicenseServerClient>(server)
            .AddSingleton<ILicenseService>(new LicenseService(license))
            .AddSingleton<IEngineController>(_engine)
            .AddSingleton<IFolderPickerService>(new Picker(picked))
            .AddSingleton<IDriveProfiler>(new Profiler(DriveRules.NormalizeDriveKey(_root)))
            .AddSingleton<IStartupRegistration>(new NoStartup())
            .AddTransient<OnboardingViewModel>()
            .AddTransient<SettingsViewModel>()
            .BuildServiceProvider();
        var config = services.GetRequiredService<IConfigService>();
        if (configured)
        {
            // Saving and then loading makes the services hold the saved answers instead of the
            // defaults.
            await config.SaveAsync(new HydraConfig { EnabledPlatforms = ["Steam"], SteamLibraries = [Lib1, Lib2] });
            await config.LoadAsync();
        }
        else
        {
            // The unreadable file is only written, never loaded, which leaves the services to fall
            // back on their own handling.
            File.WriteAllText(ConfigPath, "{ not json");
        }

        return services.GetRequiredService<T>();
    }

    [Fact]
    public async Task Finishing_writes_the_answers_and_starts_the_engine()
    {
        // The picker returns Lib2's steamapps folder. The next assertions show the launcher takes
        // the library root above it.
        var wizard = await OpenAsync<OnboardingViewModel>(picked: Path.Combine(Lib2, "steamapps"));
        var steam = Assert.Single(wizard.Launchers);
        Assert.Equal(Lib1, steam.Home?.Path);
        steam.AddFolderCommand!.Execute(null);
        // Adding a folder makes it the home, replacing Lib1.
        Assert.Equal(Lib2, steam.Home?.Path);

        wizard.ContinueCommand.Execute(null);
        // Drives are listed fastest first by SpeedRank (E: 0 before D: 2), and the home volume is
        // left out.
        Assert.Equal(["E:", "D:"], wizard.Drives.Select(drive => drive.DriveKey));
        // With no drive selected yet, the drive step cannot continue.
        Assert.False(wizard.CanContinue);
        wizard.Drives[0].IsSelected = true;
        wizard.Drives[0].MaxUsageGB = 100;
        wizard.ContinueCommand.Execute(null);
        Assert.True(wizard.IsAtDone);

        // Finishing closes asynchronously, so the test waits on CloseRequested before reading the
        // file.
        var closed = new TaskCompletionSource<bool>();
        wizard.CloseRequested += (_, completed) => closed.SetResult(completed);
        wizard.FinishCommand.Execute(null);
        Assert.True(await closed.Task);

        // A fresh ConfigService reads from disk, so the assertions see what was written rather
        // than a copy held in memory.
        var saved = await new ConfigService(ConfigPath).LoadAsync();
        Assert.True(saved.SetupCompleted);
        Assert.Equal(Lib2, saved.SteamLibraryPath);
        Assert.Equal(Lib2, saved.LauncherHomes["Steam"]);
        // The chosen home moves to the front of the library list.
        Assert.Equal([Lib2, Lib1], saved.SteamLibraries);
        var drive = Assert.Single(saved.Drives);
        Assert.Equal(("E:", 100L), (drive.DriveKey, drive.MaxUsageGB));
        // The home drive is excluded from storage, while the chosen drive E: is not.
        Assert.Contains(DriveRules.NormalizeDriveKey(_root), saved.DriveRules.ExcludeDrives);
        Assert.DoesNotContain("E:", saved.DriveRules.ExcludeDrives);
        Assert.Equal(1, _engine.Starts);
    }

    [Fact]
    public async Task Cancelling_writes_nothing()
    {
        var wizard = await OpenAsync<OnboardingViewModel>();
        // The file's exact text is compared before and after to prove cancelling writes nothing.
        var before = File.ReadAllText(ConfigPath);
        bool? completed = null;
        wizard.CloseRequested += (_, result) => completed = result;

        // Jumps straight to the drive step without going through the launchers.
        wizard.StartAtDrives();
        wizard.Drives[0].IsSelected = true;
        wizard.CancelCommand.Execute(null);

        Assert.False(completed);
        Assert.Equal(before, File.ReadAllText(ConfigPath));
        Assert.Equal(0, _engine.Starts);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public async Task The_free_plan_keeps_one_extra_drive(bool paid, int kept)
    {
        var wizard = await OpenAsync<OnboardingViewModel>(paid);
        wizard.StartAtDrives();
        Assert.True(wizard.IsAtDrives);
        Assert.True(wizard.CanSkip);

        foreach (var drive in wizard.Drives)
            drive.IsSelected = true;

        // The first drive stays selected. On the free plan, selecting a second is refused, so 1 is
        // kept; on a paid plan both stay.
        Assert.Equal(kept, wizard.Drives.Count(drive => drive.IsSelected));
        Assert.True(wizard.Drives[0].IsSelected);
        Assert.Equal(!paid, wizard.StatusMessage.Contains("free plan"));
        Assert.True(wizard.CanContinue);
        // Once a drive is selected, skipping is no longer offered.
        Assert.False(wizard.CanSkip);
    }

    [Fact]
    public async Task Settings_detect_keeps_a_home_picked_but_not_saved()
    {
        var settings = await OpenAsync<SettingsViewModel>();
        // The home is changed in memory only and never saved before the scan.
        Assert.Single(settings.LauncherHomes).Path = Lib2;

        settings.DetectLibrariesCommand.Execute(null);

        // Both libraries are already listed, so detecting adds nothing and must not reset the
        // unsaved home.
        Assert.Equal("Every Steam library is already listed.", settings.StatusMessage);
        Assert.Equal(Lib2, Assert.Single(settings.LauncherHomes).Path);
    }

    [Fact]
    public async Task Setup_and_Settings_open_on_defaults_when_the_config_file_cannot_be_read()
    {
        var settings = await OpenAsync<SettingsViewModel>(configured: false);
        // Each call rewrites the same unreadable file, so both view models open over it.
        var wizard = await OpenAsync<OnboardingViewModel>(configured: false);

        Assert.Equal(HydraConfig.CreateDefault().DriveRules.MinimumFreeGB, settings.MinimumFreeGB);
        Assert.Equal(nameof(GamePlatform.Steam), Assert.Single(settings.LauncherHomes).Launcher);
        Assert.Equal(nameof(GamePlatform.Steam), Assert.Single(wizard.Launchers).Launcher);
    }

    private sealed class Picker(string? folder) : IFolderPickerService
    {
        public string? PickFolder(string description, string? initialPath = null) => folder;
    }

    /// <summary>The home volume and two drives, E: the faster.</summary>
    private sealed class Profiler(string home) : IDriveProfiler
    {
        /// <summary>
        /// Home comes first in this list even though E: has the lowest rank, so the wizard's order
        /// can only come from SpeedRank.
        /// </summary>
        public IReadOnlyList<DriveProfile> ProfileAll() =>
        [
            new() { DriveKey = home, Kind = DriveKind.Ssd, SpeedRank = 1 },
            new() { DriveKey = "D:", Kind = DriveKind.Hdd, SpeedRank = 2 },
            new() { DriveKey = "E:", Kind = DriveKind.Nvme, SpeedRank = 0 },
        ];

        /// <summary>
        /// Every drive classifies as Unknown. Only the profiled kinds matter in these tests.
        /// </summary>
        public DriveKind Classify(string driveKey) => DriveKind.Unknown;
    }

    private sealed class NoStartup : IStartupRegistration
    {
        public bool IsEnabled => false;
        public void SetEnabled(bool enabled) { }
    }

    private sealed class RecordingEngine : IEngineController
    {
        public int Starts { get; private set; }
        public bool IsRunning => false;
        public void RequestStart() => Starts++;
        public void RequestStop() { }
        public void RequestReload() { }
        public event EventHandler<EngineStateChangedEventArgs>? StateChanged { add { } remove { } }
        public event EventHandler? ConfigurationReloaded { add { } remove { } }
    }
}
