using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;
using ValdeRio.UI.Services;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// Backs <c>OnboardingWizardWindow</c>: the three questions of Setup (where each launcher
/// installs, which drives to include, and done). Until it finishes, the engine never starts.
/// </summary>
/// <remarks>
/// Like Settings it edits a copy of the configuration, so Cancel leaves the file untouched; and it
/// writes launcher homes, libraries and drives the way Settings does, so the two never disagree.
/// </remarks>
public sealed class OnboardingViewModel : ObservableObject
{
    private const string ModuleName = "Setup";
    private const int HomesStep = 0;
    private const int DrivesStep = 1;
    private const int DoneStep = 2;

    private readonly IConfigService _configService;
    private readonly IEngineController _controller;
    private readonly IHydraLogger _logger;
    private readonly IFolderPickerService _folderPicker;
    private readonly IRuleResolver _rules;
    private readonly ISteamLibraryLocator _steam;
    private readonly IDriveProfiler _profiler;
    private readonly ILicenseService _license;
    private readonly IJunctionService _links;
    private readonly IElevatedSwap _swap;
    private readonly HydraConfig _working;

    /// <summary>The folders already agreed to in this wizard, so the administrator question is asked once per folder.</summary>
    private readonly HashSet<string> _administratorAgreed = new(StringComparer.OrdinalIgnoreCase);

    private int _step;
    private bool _isSaving;
    private string _statusMessage = string.Empty;

    public OnboardingViewModel(
        IConfigService configService,
        IEngineController controller,
        IHydraLogger logger,
        IFolderPickerService folderPicker,
        IRuleResolver rules,
        ISteamLibraryLocator steam,
        IDriveProfiler profiler,
        ILicenseService license,
        IJunctionService links,
        IElevatedSwap swap)
    {
        _configService = configService;
        _controller = controller;
        _logger = logger;
        _folderPicker = folderPicker;
        _rules = rules;
        _steam = steam;
        _profiler = profiler;
        _license = license;
        _links = links;
        _swap = swap;
        _working = LoadWorkingCopy();

        BackCommand = new RelayCommand(_ => GoTo(_step - 1), _ => _step > HomesStep && !_isSaving);
        ContinueCommand = new RelayCommand(_ => GoTo(_step + 1), _ => CanContinue);
        SkipCommand = new RelayCommand(_ => GoTo(_step + 1), _ => CanSkip);
        FinishCommand = new RelayCommand(_ => Finish(), _ => _step == DoneStep && !_isSaving);
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false), _ => !_isSaving);

        LoadLauncherHomes();
    }

    /// <summary>Raised to close the wizard: <c>true</c> once Setup is saved, <c>false</c> for Cancel.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Asked before Finish writes the configuration, about one launcher home that will not take links.</summary>
    public Func<HomePermissionProblem, HomePermissionChoice>? PermissionProblemRequested { get; set; }

    /// <summary>Question 1: one row per managed launcher.</summary>
    public ObservableCollection<LauncherHomeOption> Launchers { get; } = [];

    /// <summary>The Steam libraries found, ticked for ValdeRio to manage.</summary>
    public ObservableCollection<SteamLibraryOption> SteamLibraries { get; } = [];

    /// <summary>Question 2: every drive but the home drive.</summary>
    public ObservableCollection<DriveOption> Drives { get; } = [];

    public bool IsAtHomes => _step == HomesStep;

    public bool IsAtDrives => _step == DrivesStep;

    public bool IsAtDone => _step == DoneStep;

    public string Heading => _step switch
    {
        HomesStep => "1 of 3: where does each launcher install?",
        DrivesStep => "2 of 3: which drives should ValdeRio store games on? Your home drive, where games download, is not listed.",
        _ => "3 of 3: done. Press Finish to save this and start ValdeRio.",
    };

    /// <summary>What Finish will write, in words, for the last page.</summary>
    public string Summary
    {
        get
        {
            var chosen = Drives.Where(drive => drive.IsSelected).Select(drive => drive.DriveKey).ToList();
            return string.Join(Environment.NewLine, Launchers
                .Select(row => row.Home is { } home
                    ? $"{row.DisplayName} installs into {home.Path}."
                    : $"{row.DisplayName}: not chosen yet; Settings can set it later.")
                .Append(chosen.Count == 0
                    ? "No drive is included yet, so nothing is moved until you include one in Settings."
                    : $"Games are stored on {string.Join(", ", chosen)}."));
        }
    }

    /// <summary>Every launcher has a home on question 1; at least one drive is ticked on question 2.</summary>
    public bool CanContinue => _step switch
    {
        HomesStep => Launchers.Count > 0 && Launchers.All(row => row.Home is not null),
        DrivesStep => Drives.Any(drive => drive.IsSelected),
        _ => false,
    };

    /// <summary>A question left unanswered can be skipped and answered later in Settings.</summary>
    public bool CanSkip => _step < DoneStep && !CanContinue;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public RelayCommand BackCommand { get; }
    public RelayCommand ContinueCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand FinishCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Opens on the drives question, for the launcher picker's "Review drives".</summary>
    public void StartAtDrives() => GoTo(DrivesStep);

    private void GoTo(int step)
    {
        // The drives are listed afresh on the way in, because the home drive left out follows the
        // home chosen on question 1.
        if (step == DrivesStep)
            LoadDrives();

        _step = Math.Clamp(step, HomesStep, DoneStep);
        OnPropertyChanged(nameof(IsAtHomes));
        OnPropertyChanged(nameof(IsAtDrives));
        OnPropertyChanged(nameof(IsAtDone));
        OnPropertyChanged(nameof(Heading));
        Recompute();
    }

    private void Recompute()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanSkip));
        BackCommand.RaiseCanExecuteChanged();
        ContinueCommand.RaiseCanExecuteChanged();
        SkipCommand.RaiseCanExecuteChanged();
        FinishCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks every chosen home, and asks about every one that will not take a link before the
    /// configuration is written, as Settings does before it saves.
    /// </summary>
    private bool ConfirmHomesUsable()
    {
        foreach (var row in Launchers)
        {
            var path = row.Home?.Path;
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (_administratorAgreed.Contains(path)) continue;
            if (_links.CanCreateLinks(path)) continue;

            var problem = new HomePermissionProblem(row.DisplayName, path, _links.LinkProblem(path), _swap.IsAvailable);

            // With no one to ask, the folder is counted as agreed rather than blocking Setup forever.
            if (PermissionProblemRequested is null)
            {
                _administratorAgreed.Add(path);
                continue;
            }

            switch (PermissionProblemRequested(problem))
            {
                case HomePermissionChoice.UseAdministrator:
                    _administratorAgreed.Add(path);
                    _logger.Info(ModuleName,
                        $"{row.DisplayName} installs into {path}, which needs the administrator step; that was agreed in Setup.");
                    break;

                // The newly picked folder is checked on the next Finish, not now.
                case HomePermissionChoice.PickAnother:
                    AddFolderFor(row);
                    return false;

                default:
                    StatusMessage = $"{row.DisplayName} still installs into {path}, which ValdeRio cannot move games out of on its own.";
                    return false;
            }
        }

        return true;
    }

    private async void Finish()
    {
        if (_isSaving) return;

        // Asked before anything is written, so a refusal leaves the configuration untouched.
        if (!ConfirmHomesUsable()) return;

        _isSaving = true;
        Recompute();

        try
        {
            ApplyToWorkingCopy();
            _working.SetupCompleted = true;
            await _configService.SaveAsync(_working);

            var reloaded = await _configService.LoadAsync();
            _rules.Invalidate();
            foreach (var warning in reloaded.Validate())
                _logger.Warning(ModuleName, warning);

            _logger.Info(ModuleName, "Setup finished.");

            // Setup run again on a running engine has it restart on the new answers.
            if (_controller.IsRunning)
                _controller.RequestReload();
            else
                _controller.RequestStart();
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
            _logger.Error(ModuleName, "Saving Setup failed.", ex);
        }
        finally
        {
            _isSaving = false;
            Recompute();
        }
    }

    /// <summary>Writes the answers into the working copy the way Settings' save does.</summary>
    private void ApplyToWorkingCopy()
    {
        foreach (var row in Launchers.Where(row => row.Home is not null))
            _working.LauncherHomes[row.Launcher] = row.Home!.Path;

        // The Steam home comes first among the libraries, each kept once.
        if (!string.IsNullOrWhiteSpace(HomeLibrary))
        {
            _working.SteamLibraryPath = HomeLibrary;
            _working.SteamLibraries = new[] { HomeLibrary }
                .Concat(SteamLibraries.Where(library => library.IsSelected).Select(library => library.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        var chosen = Drives.Where(drive => drive.IsSelected).ToList();
        // A drive keeps the folder already configured for it; a newly chosen one gets one at its root.
        _working.Drives = chosen.Select(drive => new DriveTarget
        {
            Path = _working.Drives.FirstOrDefault(known =>
                       string.Equals(known.DriveKey, drive.DriveKey, StringComparison.Ordinal))?.Path
                   ?? Path.Combine(drive.DriveKey + Path.DirectorySeparatorChar, "ValdeRio"),
            MaxUsageGB = drive.MaxUsageGB
        }).ToList();

        // Every volume not picked is excluded, the system drive included, as Settings does.
        var chosenKeys = chosen.Select(drive => drive.DriveKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _working.DriveRules.ExcludeDrives = SettingsViewModel.ListAllDriveKeys()
            .Where(key => !chosenKeys.Contains(key))
            .ToArray();
    }

    /// <summary>The Steam home chosen on question 1, else the one the configuration holds.</summary>
    private string HomeLibrary =>
        Launchers.FirstOrDefault(row => string.Equals(row.Launcher, nameof(GamePlatform.Steam), StringComparison.OrdinalIgnoreCase))?.Home?.Path
        ?? _working.SteamLibraryPath;

    /// <summary>
    /// Asks for the folder a launcher installs into. A Steam folder must be a Steam library and is
    /// added to the libraries; any other launcher's folder is taken as it is.
    /// </summary>
    private void AddFolderFor(LauncherHomeOption row)
    {
        var path = _folderPicker.PickFolder("Choose the folder " + row.DisplayName + " installs into", row.Home?.Path);
        if (string.IsNullOrWhiteSpace(path)) return;

        var summary = DriveSummary(path);
        if (string.Equals(row.Launcher, nameof(GamePlatform.Steam), StringComparison.OrdinalIgnoreCase))
        {
            var library = _steam.Describe(path);
            if (library is null)
            {
                row.StatusLine = $"{path} does not contain a steamapps folder, so it is not a Steam library.";
                return;
            }

            path = library.Path;
            summary = (SteamLibraries.FirstOrDefault(known => string.Equals(known.Path, path, StringComparison.OrdinalIgnoreCase))
                       ?? AddLibrary(library, isSelected: true, isSteamDefault: false)).Summary;
        }

        var location = row.Locations.FirstOrDefault(known => string.Equals(known.Path, path, StringComparison.OrdinalIgnoreCase))
                       ?? AddLocation(row, path, summary, isSelected: false, isSuggested: false);
        row.Choose(location);
        row.StatusLine = $"{row.DisplayName} installs into {path}.";
    }

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>
    /// One row per managed launcher. Steam is offered its libraries, the one it installs into
    /// suggested; a home already configured is chosen, and any launcher can be given a folder.
    /// </summary>
    private void LoadLauncherHomes()
    {
        IReadOnlyList<SteamLibrary> libraries = [];
        SteamLibrary? steamDefault = null;
        try
        {
            // This blocks on the locator, as Settings blocks on its adapters while it is built.
            libraries = _steam.DetectAsync().GetAwaiter().GetResult();
            steamDefault = _steam.FindDefaultLibraryAsync(libraries, CancellationToken.None).GetAwaiter().GetResult()
                           ?? libraries.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not look for Steam libraries: {ex.Message}";
        }

        // With none managed before, every library found is ticked, as the preview counts them all.
        foreach (var library in libraries)
            AddLibrary(library,
                _working.SteamLibraries.Length == 0 || _working.SteamLibraries.Contains(library.Path, StringComparer.OrdinalIgnoreCase),
                library.Path == steamDefault?.Path);

        foreach (var platform in ManagedLaunchers())
        {
            var launcher = platform.ToString();
            var row = new LauncherHomeOption(launcher, HomeDrives.FriendlyName(launcher));
            var isSteam = platform == GamePlatform.Steam;
            var chosen = _working.LauncherHomes.TryGetValue(launcher, out var configured) && !string.IsNullOrWhiteSpace(configured)
                ? configured
                : isSteam ? steamDefault?.Path : null;

            foreach (var library in isSteam ? SteamLibraries : [])
                AddLocation(row, library.Path, library.Summary,
                    string.Equals(library.Path, chosen, StringComparison.OrdinalIgnoreCase), library.IsSteamDefault);

            // A configured home that is not among the libraries found is still offered, and chosen.
            if (!string.IsNullOrWhiteSpace(chosen) && row.Home is null)
                AddLocation(row, chosen, DriveSummary(chosen), isSelected: true, isSuggested: false);

            row.AddFolderCommand = new RelayCommand(_ => AddFolderFor(row));
            row.PropertyChanged += OnOptionToggled;
            Launchers.Add(row);
        }

        if (Launchers.All(row => row.Locations.Count == 0) && StatusMessage.Length == 0)
            StatusMessage = "No games folder was found. Add the folder each launcher installs into, or skip and set it later in Settings.";
    }

    private SteamLibraryOption AddLibrary(SteamLibrary library, bool isSelected, bool isSteamDefault)
    {
        var option = new SteamLibraryOption(library, isSelected, isSteamDefault);
        option.PropertyChanged += OnOptionToggled;
        SteamLibraries.Add(option);
        return option;
    }

    private HomeLocationOption AddLocation(LauncherHomeOption row, string path, string summary, bool isSelected, bool isSuggested)
    {
        var location = new HomeLocationOption(path, summary, isSelected, isSuggested);
        // Ticking one location clears its siblings, so each launcher keeps one home.
        location.PropertyChanged += (_, _) =>
        {
            if (location.IsSelected) row.Choose(location);
            Recompute();
        };
        row.Locations.Add(location);
        return location;
    }

    /// <summary>The summary line of the drive a folder is on, or empty when that drive is not listed.</summary>
    private string DriveSummary(string path)
    {
        var key = DriveRules.NormalizeDriveKey(path);
        var profile = _profiler.ProfileAll().FirstOrDefault(profile => string.Equals(profile.DriveKey, key, StringComparison.OrdinalIgnoreCase));
        return profile is null ? string.Empty : new DriveOption(profile, isSelected: false).Summary;
    }

    /// <summary>The launchers enabled in the configuration, or Steam alone when none is.</summary>
    private IReadOnlyList<GamePlatform> ManagedLaunchers() =>
        (_working.EnabledPlatforms ?? Array.Empty<string>())
        .Select(name => Enum.TryParse<GamePlatform>(name, ignoreCase: true, out var platform) ? (GamePlatform?)platform : null)
        .Where(platform => platform is not null)
        .Select(platform => platform!.Value)
        .Distinct()
        .ToList() is { Count: > 0 } managed
            ? managed
            : [GamePlatform.Steam];

    /// <summary>
    /// Every drive but the Steam home's, in the configured order then fastest first; a drive keeps
    /// its tick and limit across a refill, and a drive seen first is ticked only when configured.
    /// </summary>
    private void LoadDrives()
    {
        var homeKey = DriveRules.NormalizeDriveKey(HomeLibrary);
        var existing = Drives.ToDictionary(drive => drive.DriveKey, StringComparer.OrdinalIgnoreCase);
        var configured = _working.Drives
            .Select((drive, index) => (drive.DriveKey, index, drive.MaxUsageGB))
            .ToDictionary(item => item.DriveKey, StringComparer.Ordinal);

        Drives.Clear();
        foreach (var profile in _profiler.ProfileAll()
                     .Where(profile => !string.Equals(profile.DriveKey, homeKey, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(profile => configured.TryGetValue(profile.DriveKey, out var item) ? item.index : int.MaxValue)
                     .ThenBy(profile => profile.SpeedRank)
                     .ThenByDescending(profile => profile.TotalBytes))
        {
            var known = existing.GetValueOrDefault(profile.DriveKey);
            var drive = new DriveOption(profile,
                known?.IsSelected ?? configured.ContainsKey(profile.DriveKey),
                known?.MaxUsageGB ?? (configured.TryGetValue(profile.DriveKey, out var saved) ? saved.MaxUsageGB : 0));
            drive.PropertyChanged += OnDriveToggled;
            Drives.Add(drive);
        }
    }

    private void OnOptionToggled(object? sender, PropertyChangedEventArgs e) => Recompute();

    /// <summary>The free plan's one extra drive, kept as Settings keeps it: the drive just ticked is unticked again.</summary>
    private void OnDriveToggled(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DriveOption.IsSelected)
            && sender is DriveOption { IsSelected: true } drive
            && !_license.AllowsMultiDriveOptimization
            && Drives.Count(option => option.IsSelected) > 1)
        {
            drive.IsSelected = false;
            StatusMessage = "The free plan uses one extra drive. Standard uses all of them; Buy Standard is in Settings, in the License card.";
        }

        Recompute();
    }

    /// <summary>Works on a copy, so Cancel writes nothing; a file that cannot be loaded gives defaults.</summary>
    private HydraConfig LoadWorkingCopy()
    {
        try
        {
            try
            {
                return _configService.Current.Clone();
            }
            catch (InvalidOperationException)
            {
                return _configService.LoadAsync().GetAwaiter().GetResult().Clone();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ModuleName, "Could not read the configuration; starting from defaults instead.", ex);
            return HydraConfig.CreateDefault();
        }
    }
}
