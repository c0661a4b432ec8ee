using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeRio.Licensing;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Engine.Platforms;

namespace ValdeRio.UI.ViewModels;

public sealed class PlatformSelectionViewModel : ObservableObject
{
private const string ModuleName = "PlatformSelect";
private const string Summary = "Sorted across your drives with everything else you tick.";

private readonly IConfigService                   _configService;
private readonly PlatformAdapterFactory          _adapters;
private readonly ILicenseService                  _license;
private readonly IHydraLogger                     _logger;
private readonly IEngineController                _controller;
private readonly IOperationCoordinator            _operations;
private readonly IHydraManifestService            _manifest;
private readonly IStartupScanService              _scan;

private bool _isBusy;
private string _statusMessage;

// Every launcher ValdeRio knows about, in display order.
private static readonly (GamePlatform Platform, string DisplayName)[] Catalog =
[
    (GamePlatform.Steam,   nameof(GamePlatform.Steam)),
    (GamePlatform.EpicGames, "Epic Games"),
    (GamePlatform.GOGGalaxy, "GOG Galaxy"),
    (GamePlatform.UbisoftConnect, "Ubisoft Connect"),
    (GamePlatform.EAApp,   "EA app")
];

public PlatformSelectionViewModel(
    IConfigService      configService,
    PlatformAdapterFactory adapters,
    ILicenseService     license,
    IHydraLogger        logger,
    IEngineController   controller,
    IOperationCoordinator operations,
    IHydraManifestService manifest,
    IStartupScanService   scan)
{
    _configService = configService;
    _adapters      = adapters;
    _license       = license;
    _logger        = logger;
    _controller    = controller;
    _operations    = operations;
    _manifest      = manifest;
    _scan          = scan;

    var enabled = CurrentlyEnabled();

    // A launcher whose adapter is not built yet is not offered for management.
    Platforms = new ObservableCollection<PlatformOption>(
        Catalog
            .Where(entry => _adapters.IsBuilt(entry.Platform))
            .Select(entry => new PlatformOption(
                entry.Platform,
                entry.DisplayName,
                Summary,
                enabled.Contains(entry.Platform),
                _license.AllowsPlatform(entry.Platform))));

    var comingSoon = Catalog
        .Where(entry => !_adapters.IsBuilt(entry.Platform))
        .Select(entry => entry.DisplayName)
        .ToList();

    ComingLaunchersText = comingSoon.Count switch
    {
        0 => string.Empty,
        1 => $"{comingSoon[0]} is on the way.",
        _ => string.Join(", ", comingSoon.Take(comingSoon.Count - 1))
             + $" and {comingSoon[^1]} are on the way.",
    };

    _statusMessage = _license.AllowsMultiplePlatforms
        ? "Tick every launcher ValdeRio should manage. It handles them all together, the same way, on the same drives."
        : "The free plan manages one launcher, whichever you pick. Standard manages them all together.";

    foreach (var option in Platforms)
    {
        option.PropertyChanged += OnPlatformToggled;
    }

    ContinueCommand = new RelayCommand(_ => ContinueAsync(), _ => !_isBusy
        && Platforms.Any(static option => option.IsEnabled));
}

public ObservableCollection<PlatformOption> Platforms { get; }

public string ComingLaunchersText { get; }

public string StatusMessage
{
    get => _statusMessage;
    private set => SetProperty(ref _statusMessage, value);
}

public RelayCommand ContinueCommand { get; }

/// <summary>
/// Raised once the configuration has been saved; the shell lets the user continue.
/// </summary>
public event EventHandler? Chosen;

// ---------------------------------------------------------------------
// Point-of-change prompts
// ---------------------------------------------------------------------

/// <summary>
/// Asked before removing a launcher from, or adding one to, management: which ones and how
/// much moves with them. Returning false leaves the configuration exactly as it was.
/// </summary>
public Func<PlatformChangeSummary, bool>? ConfirmChangeRequested { get; set; }

/// <summary>
/// Shown the home drives that a management change newly brought under management.
/// Nothing is asked of the user and nothing is moved by it.
/// </summary>
public Action<IReadOnlyList<HomeDrive>>? ReviewDrivesRequested { get; set; }

// ---------------------------------------------------------------------
// Continuing
// ---------------------------------------------------------------------

private async Task ContinueAsync()
{
    // ContinueCommand's CanExecute already checks _isBusy. This guard also covers a second
    // invocation that arrives before the command state refreshes.
    if (_isBusy)
    {
        return;
    }

    var chosen = Platforms.Where(static option => option.IsEnabled)
        .Select(static option => option.Platform).ToList();
    var previouslyEnabled = CurrentlyEnabled();
    // Only launchers whose adapter is built count as previously managed. An enabled entry with no
    // adapter is never reported as removed, and the saved list drops it.
    var previouslyBuilt = previouslyEnabled.Where(_adapters.IsBuilt).ToHashSet();
    var added = chosen.Where(platform => !previouslyBuilt.Contains(platform)).ToList();
    var removed = previouslyBuilt.Where(platform => !chosen.Contains(platform)).ToList();
    // Collected before anything is saved, so the confirm dialog and BringHomeAsync work on the
    // same list of stored games.
    var stored = StoredGamesOf(removed);

    // --- Point of change: removing a launcher ---------------------------------------
    // Prompt only when there was a choice to change, and prompt in one dialog, before
    // anything has been saved or set in motion.
    if (previouslyEnabled.Count > 0)
    {
        // The summary is built only when a handler is attached. With no handler the change goes
        // ahead without a prompt.
        var changeSummary = ConfirmChangeRequested is not null
            ? new PlatformChangeSummary(
                removed.Select(DisplayNameOf).ToList(),
                added.Select(DisplayNameOf).ToList(),
                stored.Count,
                stored.Sum(static entry => entry.SizeDistribution.TotalBytes))
            : null;

        // A cancelled prompt returns before _isBusy is set, so nothing has been scanned, saved or
        // moved. The user is asked only when the summary's MovesAnything is true.
        if (changeSummary is { MovesAnything: true } summary
            && ConfirmChangeRequested is { } confirm
            && !confirm(summary))
        {
            // Put the boxes back, so the screen still shows what is true.
            foreach (var option in Platforms.OrderBy(option => previouslyBuilt.Contains(option.Platform)))
            {
                // Restores the boxes to the earlier built set, unticking before ticking, so the
                // free plan's one-launcher rule in OnPlatformToggled never unticks a restored box.
                option.IsEnabled = previouslyBuilt.Contains(option.Platform);
            }

            StatusMessage = "Nothing was changed.";
            return;
        }
    }

    // Set only after the prompt. While this is true ContinueCommand stays disabled, and the
    // finally block always clears it.
    _isBusy = true;
    ContinueCommand.RaiseCanExecuteChanged();
    StatusMessage = "Setting up...";

    try
    {
        // Let each newly added launcher find its clients and lay down cold storage.
        foreach (var platform in added)
        {
            var adapter = _adapters.GetAdapter(platform);
            // Scanning runs before the save. If it throws, the catch reports it and the saved list
            // stays as it was.
            await adapter.ScanLibrariesAsync()
                .ConfigureAwait(true);
            // Background automation (cold storage, the move scheduler) is a Standard
            // capability. On the free plan the launchers are discovered but nothing is moved
            // in the background.
            if (_license.AllowsBackgroundAutomation)
            {
                await adapter.InitializeColdStorageAsync()
                    .ConfigureAwait(true);
                await adapter.InitializeSchedulerAsync()
                    .ConfigureAwait(true);
            }
        }

        // Persist on a copy rather than changing Current in place. The home drives are
        // derived before the save, so that only drives this selection adds come back as new.
        var previouslyHomeDrives = HomeDrives.Derive(_configService.Current, ManifestGames());
        var updated = _configService.Current.Clone();
        updated.EnabledPlatforms = chosen.Select(static platform => platform.ToString()).ToArray();
        await _configService.SaveAsync(updated)
            .ConfigureAwait(true);

        // Reloaded so that _configService.Current reflects the saved copy before the new home
        // drives are derived from it.
        await _configService.LoadAsync()
            .ConfigureAwait(true);

        _logger.Info(ModuleName, $"Managed platforms: {string.Join(", ", updated.EnabledPlatforms)}.");

        // --- Drive review at the moment of change -------------------------------------
        //
        // Nothing is moved and nothing is asked of the user. Only drives that did not exist
        // before this selection come back as review items.
        var newlyManagedDrives = added.Count > 0 && previouslyEnabled.Count > 0
            ? HomeDrives.Added(
                previouslyHomeDrives,
                HomeDrives.DeriveFrom(_configService.Current, await InstallsAsync(chosen).ConfigureAwait(true)))
            : [];

        if (newlyManagedDrives.Count > 0)
        {
            _logger.Info(ModuleName,
                "Newly managed home drive(s): " +
                string.Join(", ", newlyManagedDrives.Select(static home =>
                    $"{home.DriveKey} ({home.LauncherNames})")) + ".");
            ReviewDrivesRequested?.Invoke(newlyManagedDrives);
        }

        // --- Point of change, continued: a launcher coming off management -----------
        //
        // The games the manifest has stored under launchers coming off management are
        // brought home, one at a time.
        await BringHomeAsync(stored)
            .ConfigureAwait(true);

        // A launcher that is no longer managed still has its games registered in the
        // engine. Reload once the selection actually changed.
        if (previouslyEnabled.Count > 0 && !chosen.ToHashSet().SetEquals(previouslyBuilt))
        {
            ReloadWhenIdle();
        }

        // Raised only on success. After an exception the screen stays put, showing the error.
        Chosen?.Invoke(this, EventArgs.Empty);
    }
    catch (Exception ex)
    {
        // Exceptions are logged and shown to the user, not rethrown. Launchers that were already
        // scanned stay initialised.
        StatusMessage = $"Could not save the platform list: {ex.Message}";
        _logger.Error(ModuleName, "Saving the enabled platforms failed.", ex);
    }
    finally
    {
        _isBusy = false;
        ContinueCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>Where the manifest's games and the chosen launchers' installed games live.</summary>
private async Task<IReadOnlyList<(string Platform, string Path)>> InstallsAsync(
    IReadOnlyList<GamePlatform> platforms)
{
    // The manifest's games count as installs under their stored platform name, alongside what each
    // chosen adapter reports.
    var installs = ManifestGames()
        .Select(static game => (game.Platform, game.VirtualPath))
        .ToList();

    foreach (var platform in platforms)
    {
        try
        {
            var games = await _adapters.GetAdapter(platform).GetInstalledGamesAsync()
                .ConfigureAwait(true);
            installs.AddRange(games.Select(game => (platform.ToString(), game.InstallPath)));
        }
        catch (Exception ex)
        {
            _logger.Warning(ModuleName, $"Could not ask {DisplayNameOf(platform)} where it installs: {ex.Message}");
        }
    }

    return installs;
}

private IReadOnlyList<ManifestGameEntry> ManifestGames()
{
    try
    {
        // Any failure reading the manifest is treated as having no games.
        return _manifest.Current.Games;
    }
    catch
    {
        return [];
    }
}

/// <summary>Games the manifest says are stored under any of the named launchers.</summary>
private List<ManifestGameEntry> StoredGamesOf(IReadOnlyCollection<GamePlatform> platforms)
{
    if (platforms.Count == 0)
    {
        return [];
    }

    try
    {
        // The names are matched case-insensitively. Entries with a null or empty platform are
        // skipped.
        var names = platforms.Select(static platform => platform.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _manifest.Current.Games
            .Where(entry => entry.Status == GameStatus.Stored
                && entry.Platform is { Length: > 0 } && names.Contains(entry.Platform))
            .ToList();
    }
    catch (Exception ex)
    {
        _logger.Warning(ModuleName, $"Could not work out which games belong to the launchers being switched off: {ex.Message}");
        return [];
    }
}

/// <summary>
/// Bring each game back out of storage, one at a time. A game that cannot be brought home
/// does not stop the rest; it is counted and logged.
/// </summary>
private async Task BringHomeAsync(IReadOnlyList<ManifestGameEntry> games)
{
    if (games.Count == 0)
    {
        return;
    }

    var home = 0;
    var stuck = 0;
    for (var index = 0; index < games.Count; index++)
    {
        var entry = games[index];
        StatusMessage = $"Bringing {entry.Name} home ({index + 1} of {games.Count})...";
        try
        {
            // True means the game came home. False and exceptions both count as stuck, and the
            // loop carries on.
            if (await _scan.RevertGameAsync(entry.VirtualPath, CancellationToken.None, true)
                .ConfigureAwait(true))
            {
                home++;
            }
            else
            {
                stuck++;
            }
        }
        catch (Exception ex)
        {
            stuck++;
            _logger.Warning(ModuleName, $"{entry.Name} could not be brought home: {ex.Message}");
        }
    }

    StatusMessage = stuck == 0
        ? $"{home} game(s) brought home."
        : $"{home} game(s) brought home; {stuck} could not be and are still stored. See the log.";
    _logger.Info(ModuleName, StatusMessage);
}

/// <summary>
/// Catalog holds tuples, so FirstOrDefault returns a default tuple with a null name for an unknown
/// platform. The ?? then falls back to the enum name.
/// </summary>
private static string DisplayNameOf(GamePlatform platform)
    => Catalog.FirstOrDefault(entry => entry.Platform == platform).DisplayName ?? platform.ToString();

/// <summary>
/// Ask the engine to reload now, or once the running operation has finished.
/// </summary>
private void ReloadWhenIdle()
{
    if (!_operations.IsBusy)
    {
        _controller.RequestReload();
        return;
    }

    _logger.Info(ModuleName, $"Launcher list saved; it takes effect once '{_operations.CurrentOperation}' finishes.");
    // The reload waits for the first StateChanged that reports not busy, then unsubscribes, so it
    // fires once.
    _operations.StateChanged += OnStateChanged;
}

private HashSet<GamePlatform> CurrentlyEnabled()
{
    try
    {
        // Unparseable names are silently dropped, not treated as errors.
        return _configService.Current.EnabledPlatforms
            .Select(static entry => Enum.TryParse<GamePlatform>(entry, ignoreCase: true, out var platform)
                ? (GamePlatform?)platform
                : null)
            .Where(static platform => platform.HasValue)
            .Select(static platform => platform!.Value)
            .ToHashSet();
    }
    catch (InvalidOperationException)
    {
        // No configuration yet: nothing is enabled.
        return [];
    }
}

private void OnStateChanged(object? sender, OperationStateChangedEventArgs args)
{
    if (args.IsBusy)
    {
        return;
    }

    _operations.StateChanged -= OnStateChanged;
    _controller.RequestReload();
}

private void OnPlatformToggled(object? sender, PropertyChangedEventArgs e)
{
    if (e.PropertyName != nameof(PlatformOption.IsEnabled) || sender is not PlatformOption option)
    {
        return;
    }

    ContinueCommand.RaiseCanExecuteChanged();

    if (!option.IsEnabled)
    {
        return;
    }

    if (!option.CanToggle)
    {
        // This launcher is not allowed by the current licence.
        option.IsEnabled = false;
        // Unticking here re-enters this handler, which returns early because IsEnabled is now
        // false.
        StatusMessage = $"{option.DisplayName} cannot be managed by this copy; open Settings to activate a key.";
        ContinueCommand.RaiseCanExecuteChanged();
        return;
    }

    if (!_license.AllowsMultiplePlatforms)
    {
        // The count includes the box just ticked, so a value above 1 means another launcher was
        // already ticked. For example, Steam is ticked and Epic is added, giving 2, so Epic is
        // unticked again.
        var others = Platforms.Count(entry => entry.IsEnabled);
        if (others > 1)
        {
            option.IsEnabled = false;
            StatusMessage = $"The free plan manages one launcher at a time. Untick the other one to choose {option.DisplayName}, or get Standard to manage both.";
            ContinueCommand.RaiseCanExecuteChanged();
        }
    }
}
}
