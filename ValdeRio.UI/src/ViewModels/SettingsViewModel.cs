using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.HydraDrive.Dock.StandIn;
using ValdeRio.Engine.Models;
using ValdeRio.Engine.Platforms;
using ValdeRio.Licensing;
using ValdeRio.UI.Services;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// Backs <see cref="Views.SettingsWindow"/>: it loads <c>config.toml</c> into a working
/// copy of the settings and writes that copy back when the user presses Save.
/// </summary>
/// <remarks>
/// <para>
/// Editing a private copy, rather than the configuration the engine watches, is what makes
/// Cancel safe: nothing the user touched reaches the running engine unless they said yes.
/// </para>
/// </remarks>
public sealed class SettingsViewModel : ObservableObject
{
    private const string ModuleName = "Settings";

    private readonly IConfigService _configService;
    private readonly IEngineController _controller;
    private readonly IHydraLogger _logger;
    private readonly IFolderPickerService _folderPicker;
    private readonly IRuleResolver _rules;
    private readonly ISteamLibraryLocator _steam;
    private readonly IDriveProfiler _profiler;
    private readonly IStartupRegistration _startup;
    private readonly IOperationCoordinator _operations;
    private readonly ValdeRio.Licensing.ILicenseManager _license;
    private readonly ValdeRio.Licensing.ILicenseService _licenseService;
    private readonly ValdeRio.Licensing.ILicenseServerClient _licenseServer;
    private readonly IHydraManifestService _manifest;
    private readonly PlatformAdapterFactory _adapters;
    private readonly IElevatedSwap _swap;
    private readonly IJunctionService _links;
    private readonly HydraConfig _working;
    private bool _isActivating;
    private bool _isClaimingItch;

    /// <summary>
    /// The folders the user has already agreed to in this dialog, so choosing to use the
    /// administrator step is not asked about again when Save runs its own check.
    /// </summary>
    private readonly HashSet<string> _administratorAgreed = new(StringComparer.OrdinalIgnoreCase);

    private bool _startWithWindows;
    private string _homeLibrary;
    private DriveOption? _selectedDrive;
    private bool _isSaving;
    private string _licenseKeyInput = string.Empty;
    private string _licenseMessage = string.Empty;
    private string _itchEmailInput = string.Empty;
    private string _itchClaimMessage = string.Empty;
    private string _statusMessage = string.Empty;


    /// <summary>Where the Standard plan is bought.</summary>
    private const string StorePageUrl = "https://store.example/pricing";

    public SettingsViewModel(
        IConfigService configService,
        IEngineController controller,
        IHydraLogger logger,
        IFolderPickerService folderPicker,
        IRuleResolver rules,
        ISteamLibraryLocator steam,
        IDriveProfiler profiler,
        IStartupRegistration startup,
        IOperationCoordinator operations,
        ValdeRio.Licensing.ILicenseManager license,
        ValdeRio.Licensing.ILicenseService licenseService,
        ValdeRio.Licensing.ILicenseServerClient licenseServer,
        IHydraManifestService manifest,
        PlatformAdapterFactory adapters,
        IElevatedSwap swap,
        IJunctionService links)
    {
        _configService = configService;
        _controller = controller;
        _logger = logger;
        _folderPicker = folderPicker;
        _rules = rules;
        _steam = steam;
        _profiler = profiler;
        _startup = startup;
        _operations = operations;
        _license = license;
        _licenseService = licenseService;
        _licenseServer = licenseServer;
        _manifest = manifest;
        _adapters = adapters;
        _swap = swap;
        _links = links;
        _startWithWindows = startup.IsEnabled;
        _working = LoadWorkingCopy();
        _homeLibrary = _working.SteamLibraryPath;

        Libraries = new ObservableCollection<string>(_working.SteamLibraries);
        Drives = new ObservableCollection<DriveOption>();
        PerGameRules = new ObservableCollection<string>(DescribeOverrides(_working));
        LoadLauncherHomes();
        LoadDrives();

        DetectLibrariesCommand = new RelayCommand(_ => _ = DetectLibrariesAsync());
        MoveDriveUpCommand = new RelayCommand(_ => MoveDrive(-1), _ => SelectedDrive is not null);
        MoveDriveDownCommand = new RelayCommand(_ => MoveDrive(+1), _ => SelectedDrive is not null);
        StepMinimumFreeCommand = new RelayCommand(parameter => MinimumFreeGB = Step(MinimumFreeGB, parameter, 0, 4096));
        // The command stays disabled while a save is in flight, and Save itself also returns
        // early, so a double click cannot write twice.
        SaveCommand = new RelayCommand(_ => Save(), _ => !_isSaving);
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
        ActivateLicenseCommand = new RelayCommand(
            _ => ActivateLicense(),
            _ => !_isActivating && LicenseKeyFormat.Normalize(LicenseKeyInput) is not null);
        DeactivateLicenseCommand = new RelayCommand(
            _ => DeactivateLicense(),
            _ => !_isActivating && IsLicensed);

        ClaimItchCommand = new RelayCommand(
            _ => ClaimItch(),
            _ => !_isClaimingItch && LooksLikeEmail(ItchEmailInput));
        ChangePlatformCommand = new RelayCommand(_ => ChangePlatformRequested?.Invoke(this, EventArgs.Empty));
        DockHubs = new ObservableCollection<DockHubOption>();
        RefreshDockHubsCommand = new RelayCommand(
            _ => _ = RefreshDockHubsAsync(),
            _ => !_isListingHubs);
        BuyStandardCommand = new RelayCommand(_ => OpenStorePage());

        RefreshLicense();
        _ = RefreshDockHubsAsync();
        StatusMessage = $"Editing {_configService.ConfigFilePath}";
    }

    /// <summary>
    /// Whether the configuration turns on developer mode, which shows the developer commands.
    /// </summary>
    public bool ShowDeveloperFeatures => _working.DeveloperMode;

    public RelayCommand BuyStandardCommand { get; }

    private void OpenStorePage()
    {
        try
        {
            // Shell execution hands the URL to the default browser; without UseShellExecute,
            // Process.Start would try to run the URL as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = StorePageUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ModuleName, $"Could not open {StorePageUrl}.", ex);
            StatusMessage = $"Could not open your browser. Standard is sold at {StorePageUrl}.";
        }
    }

    public bool DockEnabled
    {
        get => _working.HydraDock.Enabled;
        set
        {
            if (_working.HydraDock.Enabled == value) return;
            _working.HydraDock.Enabled = value;
            OnPropertyChanged(nameof(DockEnabled));
        }
    }

    public ObservableCollection<DockHubOption> DockHubs { get; }

    private DockHubOption? _selectedDockHub;

    public DockHubOption? SelectedDockHub
    {
        get => _selectedDockHub;
        set
        {
            // Selecting an option writes a copy of its hardware ids into the working
            // configuration. Selecting "None" writes an empty list, which clears the saved hub.
            if (SetProperty(ref _selectedDockHub, value) && value is not null)
                _working.HydraDock.HubHardwareIds = value.HardwareIds.ToArray();
        }
    }

    public RelayCommand RefreshDockHubsCommand { get; }

    private bool _isListingHubs;

    /// <summary>
    /// Read what is plugged in on this PC and offer it. A hub is found by walking the PC's
    /// USB tree. So it runs when the dialog opens, and again when the user asks, because a
    /// hub is commonly plugged in after Settings is already up.
    /// </summary>
    private async Task RefreshDockHubsAsync()
    {
        // The flag stops the constructor's listing and a button press from overlapping. A second
        // request made while one runs is dropped, not queued.
        if (_isListingHubs) return;
        _isListingHubs = true;
        RefreshDockHubsCommand.RaiseCanExecuteChanged();
        try
        {
            IReadOnlyList<UsbHubChoice> choices;
            try
            {
                // The USB tree is read on a worker thread. The await then returns to the UI thread
                // before DockHubs is changed, which the collection bound to the view needs.
                choices = await Task.Run(() => UsbStandInHubs.List(
                    new WindowsUsbTreeReader().Read()));

                var saved = _working.HydraDock.HubHardwareIds;
                var offered = new List<DockHubOption>
                {
                    // First and always offered.
                    new("None", Array.Empty<string>()),
                };
                offered.AddRange(choices.Select(choice => new DockHubOption(
                    $"{choice.Name} · {DockText.Count(choice.Drives, "drive")}", choice.HardwareIds)));

                // A hub named earlier that is not plugged in right now is still offered
                // rather than silently dropped.
                if (saved.Length > 0 && !offered.Any(option => option.IsModel(saved)))
                    offered.Add(new DockHubOption(
                        $"Saved hub, not plugged in ({string.Join(", ", saved)})", saved));

                DockHubs.Clear();
                foreach (var option in offered) DockHubs.Add(option);
                // The saved hub is selected again when it is offered; otherwise "None" is
                // selected. Selecting "None" clears the saved ids, so when the saved list was
                // empty the configuration stays empty.
                SelectedDockHub = offered.FirstOrDefault(option => option.IsModel(saved)) ?? offered[0];
            }
            catch (Exception ex)
            {
                _logger.Error(ModuleName, "Could not list the USB hubs for the HydraDrive Dock.", ex);
                return;
            }
        }
        finally
        {
            _isListingHubs = false;
            RefreshDockHubsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Raised to close the dialog: <c>true</c> after Save, <c>false</c> for Cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Asked before Save writes the configuration, about one launcher whose home no longer takes links.</summary>
    public Func<HomePermissionProblem, HomePermissionChoice>? PermissionProblemRequested { get; set; }

    /// <summary>
    /// Checks every launcher home, and asks about every one that will not take a link before the
    /// configuration is written. Stopping there is the point: if the library is saved first
    /// and the user then declines, every game on it stays on the other drive while
    /// <c>config.toml</c> no longer reflects what is running.
    /// </summary>
    public bool ConfirmHomesUsable()
    {
        foreach (var row in LauncherHomes)
        {
            if (string.IsNullOrWhiteSpace(row.Path)) continue;
            // A folder agreed to earlier in this dialog is skipped, so the user answers once per
            // folder even if they press Save several times.
            if (_administratorAgreed.Contains(row.Path)) continue;
            if (_links.CanCreateLinks(row.Path)) continue;

            var problem = new HomePermissionProblem(
                row.DisplayName,
                row.Path,
                _links.LinkProblem(row.Path),
                _swap.IsAvailable);

            // With no one to ask, the folder is counted as agreed and the save continues, rather
            // than blocking Save forever.
            if (PermissionProblemRequested is null)
            {
                _administratorAgreed.Add(row.Path);
                continue;
            }

            switch (PermissionProblemRequested(problem))
            {
                case HomePermissionChoice.UseAdministrator:
                    _administratorAgreed.Add(row.Path);
                    _logger.Info(ModuleName,
                        $"{row.DisplayName} installs into {row.Path}, which needs the administrator step; that was agreed in Settings.");
                    break;

                // Returning false after the picker stops this save. The newly picked folder is
                // checked on the next Save, not now.
                case HomePermissionChoice.PickAnother:
                    AddFolderFor(row);
                    return false;

                // Any answer other than the two handled above, including a cancel, stops the save
                // with the home left as it was.
                default:
                    StatusMessage = $"{row.DisplayName} still installs into {row.Path}, which ValdeRio cannot move games out of on its own.";
                    return false;
            }
        }

        return true;
    }

    /// <summary>Raised when the user asks to change the launchers ValdeRio manages.</summary>
    public event EventHandler? ChangePlatformRequested;

    public ObservableCollection<string> Libraries { get; }

    public ObservableCollection<DriveOption> Drives { get; }

    public ObservableCollection<string> PerGameRules { get; }

    /// <summary>
    /// The three policies for games found in other libraries, each with its caption, in the
    /// order the dialog offers them.
    /// </summary>
    public IReadOnlyList<OtherLibraryOption> OtherLibraryOptions { get; } =
    [
        new(OtherLibraryPolicy.Ask, "asked about first"),
        new(OtherLibraryPolicy.Manage, "moved like any other game"),
        new(OtherLibraryPolicy.Leave, "left where they are"),
    ];

    public OtherLibraryOption? SelectedOtherLibraryOption
    {
        get => OtherLibraryOptions.FirstOrDefault(option => option.Policy == SelectedOtherLibraryPolicy);
        set
        {
            if (value is not null) SelectedOtherLibraryPolicy = value.Policy;
        }
    }

    /// <summary>
    /// Every launcher ValdeRio manages, with where its own client will install new games.
    /// This replaces the single "Steam home" box: each launcher is homed independently,
    /// so a player can keep GOG games on a big slow drive while Steam lives on the fast one.
    /// </summary>
    public ObservableCollection<LauncherHomeRow> LauncherHomes { get; } = [];

    /// <summary>
    /// The Steam home, kept because the library list below is told which library to put at the
    /// top of itself. Derived from <see cref="LauncherHomes"/> while that is loading so the two
    /// can never disagree; falls back to the loaded value when Steam is not managed.
    /// </summary>
    public string HomeLibrary
    {
        // The Steam row's path wins even when it is empty; _homeLibrary is used only when there is
        // no Steam row.
        get => LauncherHomes.FirstOrDefault(row => string.Equals(row.Launcher, nameof(GamePlatform.Steam), StringComparison.OrdinalIgnoreCase))?.Path
            ?? _homeLibrary;
    }

    public DriveOption? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            if (SetProperty(ref _selectedDrive, value))
            {
                MoveDriveUpCommand.RaiseCanExecuteChanged();
                MoveDriveDownCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public long MinimumFreeGB
    {
        get => _working.DriveRules.MinimumFreeGB;
        set
        {
            // Out-of-range input is clamped, not rejected, so typing 5000 stores 4096. Change
            // notification fires only when the stored value actually changes.
            var clamped = Math.Clamp(value, 0, 4096);
            if (_working.DriveRules.MinimumFreeGB == clamped) return;
            _working.DriveRules.MinimumFreeGB = clamped;
            OnPropertyChanged(nameof(MinimumFreeGB));
        }
    }

    public int ColdAfterDays
    {
        get => _working.Placement.ColdAfterDays;
        set
        {
            // Clamped to 1 through 3650 days; 0 becomes 1.
            var clamped = Math.Clamp(value, 1, 3650);
            if (_working.Placement.ColdAfterDays == clamped) return;
            _working.Placement.ColdAfterDays = clamped;
            OnPropertyChanged(nameof(ColdAfterDays));
        }
    }

    /// <summary>
    /// Keep shelved games on the big drive only enough to play, so their library shows
    /// them at full size and the blocks they give up on any other drive are freed. Off
    /// leaves every shelved game whole.
    /// </summary>
    public bool CompactorEnabled
    {
        get => _working.Placement.CompactorEnabled;
        set
        {
            if (_working.Placement.CompactorEnabled == value) return;
            _working.Placement.CompactorEnabled = value;
            OnPropertyChanged(nameof(CompactorEnabled));
        }
    }

    /// <summary>Whether a shelved game's install blocks are compressed, not just unlinked from another drive.</summary>
    public bool CompressCold
    {
        get => _working.Placement.CompressCold;
        set
        {
            if (_working.Placement.CompressCold == value) return;
            _working.Placement.CompressCold = value;
            OnPropertyChanged(nameof(CompressCold));
        }
    }

    public bool MakeRoomByEvicting
    {
        get => _working.Placement.MakeRoomByEvicting;
        set
        {
            if (_working.Placement.MakeRoomByEvicting == value) return;
            _working.Placement.MakeRoomByEvicting = value;
            OnPropertyChanged(nameof(MakeRoomByEvicting));
        }
    }

    /// <summary>Hours between passes.</summary>
    public int CompactorIntervalHours
    {
        get => _working.Placement.IntervalHours;
        set
        {
            // A year is the longest interval accepted.
            var clamped = Math.Clamp(value, 1, 8760);
            if (_working.Placement.IntervalHours == clamped) return;
            _working.Placement.IntervalHours = clamped;
            OnPropertyChanged(nameof(CompactorIntervalHours));
        }
    }

    /// <summary>Whether settling the shelf happens when ValdeRio starts rather than only when loads do.</summary>
    public bool CompactorRunAtStartup
    {
        get => _working.Placement.RunAtStartup;
        set
        {
            if (_working.Placement.RunAtStartup == value) return;
            _working.Placement.RunAtStartup = value;
            OnPropertyChanged(nameof(CompactorRunAtStartup));
        }
    }

    /// <summary>
    /// The setting behind the game window's offer: told once about a title found on a
    /// launcher this PC does not use (for example a second Steam) and kept thereafter.
    /// </summary>
    public OtherLibraryPolicy SelectedOtherLibraryPolicy
    {
        get => _working.Placement.OtherLibraries;
        set
        {
            if (_working.Placement.OtherLibraries == value) return;
            _working.Placement.OtherLibraries = value;
            OnPropertyChanged(nameof(SelectedOtherLibraryPolicy));
            OnPropertyChanged(nameof(SelectedOtherLibraryOption));
            OnPropertyChanged(nameof(OtherLibraryPolicyDescription));
        }
    }

    /// <summary>What the chosen policy does for the game that triggered it, in the dialog's wording.</summary>
    public string OtherLibraryPolicyDescription => SelectedOtherLibraryPolicy switch
    {
        OtherLibraryPolicy.Manage => "ValdeRio treats them like games on your home drives and moves them to your included drives.",
        OtherLibraryPolicy.Leave => "ValdeRio leaves them exactly where they are.",
        _ => "ValdeRio asks before moving a game it finds there, and remembers your answer for that game.",
    };

    /// <summary>Whether the first run should set aside the launchers' own views rather than only new games.</summary>
    public bool ConvertExisting
    {
        get => _working.ConvertExisting;
        set
        {
            if (_working.ConvertExisting == value) return;
            _working.ConvertExisting = value;
            OnPropertyChanged(nameof(ConvertExisting));
        }
    }

    /// <summary>Whether placement, repair and misplacement scanning wait while any supported launcher has a game open.</summary>
    public bool PauseWhileGamesRun
    {
        get => _working.PauseWhileGamesRun;
        set
        {
            if (_working.PauseWhileGamesRun == value) return;
            _working.PauseWhileGamesRun = value;
            OnPropertyChanged(nameof(PauseWhileGamesRun));
        }
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetProperty(ref _startWithWindows, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    // ------------------------------------------------------------------
    // License
    // ------------------------------------------------------------------


    /// <summary>Free or Standard, for the badge in the settings dialog.</summary>
    public UserTier Tier => _licenseService.GetUserTier();

    public string TierBadgeText => Tier == UserTier.Free ? "FREE" : "STANDARD";

    public bool ShowTierBadge => Tier == UserTier.Free;

    /// <summary>
    /// The launchers ValdeRio manages, as the settings dialog should describe them.
    /// </summary>
    public string ManagedPlatformsSummary
    {
        get
        {
            var names = (_working.EnabledPlatforms ?? Array.Empty<string>())
                .Select(entry => Enum.TryParse<GamePlatform>(entry, ignoreCase: true, out var platform) && _adapters.IsBuilt(platform)
                    ? DisplayName(platform)
                    : null)
                .Where(name => name is not null)
                .ToList();

            return names.Count == 0
                ? "No launcher chosen yet"
                : "Managing " + string.Join(", ", names);
        }
    }

    /// <summary>
    /// Whether using more than one extra drive needs a Standard license on this install.
    /// </summary>
    public bool MultiDriveNeedsLicense => !_licenseService.AllowsMultiDriveOptimization;

    /// <summary>The launcher's name as the settings dialog shows it.</summary>
    private static string DisplayName(GamePlatform platform) => platform switch
    {
        GamePlatform.EpicGames => "Epic Games",
        GamePlatform.UbisoftConnect => "Ubisoft Connect",
        GamePlatform.EAApp => "EA app",
        GamePlatform.GOGGalaxy => "GOG Galaxy",
        GamePlatform.XboxPC => "Xbox PC",
        _ => "Steam",
    };

    /// <summary>
    /// The license UI appears unless this is a development install.
    /// </summary>
    public bool ShowLicenseCard => _license.GetInfo().Status != LicenseStatus.Development;

    public bool IsLicensed => _license.GetInfo().IsLicensed;

    public bool NeedsLicenseKey => !IsLicensed;

    public string LicenseStatusText => _license.GetInfo().Message;

    public string LicenseKeyDisplay => _license.GetInfo().LicenseKey ?? string.Empty;

    /// <summary>What the user has typed, in whatever case and with or without dashes.</summary>
    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set
        {
            if (SetProperty(ref _licenseKeyInput, value))
                ActivateLicenseCommand.RaiseCanExecuteChanged();
        }
    }

    public string LicenseMessage
    {
        get => _licenseMessage;
        set => SetProperty(ref _licenseMessage, value);
    }

    public bool IsActivating
    {
        get => _isActivating;
        private set
        {
            if (SetProperty(ref _isActivating, value))
            {
                ActivateLicenseCommand.RaiseCanExecuteChanged();
                DeactivateLicenseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The email address the buyer used on itch.io.</summary>
    public string ItchEmailInput
    {
        get => _itchEmailInput;
        set
        {
            if (SetProperty(ref _itchEmailInput, value))
                ClaimItchCommand.RaiseCanExecuteChanged();
        }
    }

    public string ItchClaimMessage
    {
        get => _itchClaimMessage;
        set => SetProperty(ref _itchClaimMessage, value);
    }

    public RelayCommand ActivateLicenseCommand { get; }
    public RelayCommand DeactivateLicenseCommand { get; }
    public RelayCommand ClaimItchCommand { get; }

    private async void ActivateLicense()
    {
        // Activate and Deactivate share _isActivating, so neither can start while the other is
        // running.
        if (_isActivating) return;
        IsActivating = true;
        LicenseMessage = "Contacting the license server...";

        try
        {
            // ConfigureAwait(true) keeps the code after the await on the UI thread, where the
            // bound message and command properties are set.
            var result = await _license.ActivateAsync(LicenseKeyInput).ConfigureAwait(true);
            LicenseMessage = result.Success
                ? "Activated. This PC now holds the license; you can close Settings."
                : result.Message;

            if (result.Success)
            {
                // The key box is cleared only on success, so after a failure the user can correct
                // the key instead of retyping it.
                LicenseKeyInput = string.Empty;
                _logger.Info(ModuleName, "License activated.");
            }
            else
            {
                _logger.Warning(ModuleName, $"Activation failed ({result.Error}): {result.Message}");
            }
        }
        catch (Exception ex)
        {
            LicenseMessage = $"Activation failed: {ex.Message}";
            _logger.Error(ModuleName, "Activation threw.", ex);
        }
        finally
        {
            IsActivating = false;
            // The refresh runs whatever the outcome, because a failed activation can still change
            // what the license manager reports.
            RefreshLicense();
        }
    }

    private async void DeactivateLicense()
    {
        if (_isActivating) return;
        IsActivating = true;
        LicenseMessage = "Releasing this PC...";

        try
        {
            var freedOnServer = await _license.DeactivateAsync().ConfigureAwait(true);
            // False means the local license is already gone but the server slot may still be held;
            // the message tells the user which case happened.
            LicenseMessage = freedOnServer
                ? "This PC no longer holds the license. Use the key on another PC, or activate again here."
                : "The license was removed from this PC, but the server could not be reached to free the slot. Activate again later, or contact support.";
            _logger.Info(ModuleName, freedOnServer
                ? "License released."
                : "License removed locally; server unreachable.");
        }
        catch (Exception ex)
        {
            LicenseMessage = $"Could not release the license: {ex.Message}";
            _logger.Error(ModuleName, "Deactivation threw.", ex);
        }
        finally
        {
            IsActivating = false;
            RefreshLicense();
        }
    }

    private async void ClaimItch()
    {
        if (_isClaimingItch) return;
        _isClaimingItch = true;
        ClaimItchCommand.RaiseCanExecuteChanged();
        ItchClaimMessage = "Checking with itch.io...";

        try
        {
            // The email is trimmed before sending; the check that enables the command runs on the
            // untrimmed text.
            var message = await _licenseServer.ClaimItchAsync(ItchEmailInput.Trim()).ConfigureAwait(true);
            ItchClaimMessage = message;
            _logger.Info(ModuleName, "itch.io claim submitted.");
        }
        catch (Exception ex)
        {
            // Any exception is reported as the server being unreachable, whatever its cause.
            ItchClaimMessage = $"Could not reach the license server: {ex.Message}";
            _logger.Error(ModuleName, "itch.io claim threw.", ex);
        }
        finally
        {
            _isClaimingItch = false;
            ClaimItchCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>A syntax check only; the server decides whether it is a real purchase.</summary>
    private static bool LooksLikeEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var at = value.IndexOf('@');
        var dot = value.LastIndexOf('.');
        return at > 0 && dot > at + 1 && dot < value.Length - 1;
    }

    private void RefreshLicense()
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(NeedsLicenseKey));
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(LicenseKeyDisplay));
        OnPropertyChanged(nameof(ShowLicenseCard));
        OnPropertyChanged(nameof(Tier));
        OnPropertyChanged(nameof(TierBadgeText));
        OnPropertyChanged(nameof(ShowTierBadge));
        OnPropertyChanged(nameof(MultiDriveNeedsLicense));
        ActivateLicenseCommand.RaiseCanExecuteChanged();
        DeactivateLicenseCommand.RaiseCanExecuteChanged();
    }

    public RelayCommand DetectLibrariesCommand { get; }
    public RelayCommand MoveDriveUpCommand { get; }
    public RelayCommand MoveDriveDownCommand { get; }
    public RelayCommand StepMinimumFreeCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ChangePlatformCommand { get; }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    /// <summary>
    /// Ask the engine to start over, now if nothing is working and otherwise after the
    /// current operation finishes. The placement engine and file monitor take their
    /// configuration at construction, so a setting like the interval or the Steam library
    /// has no effect on a run already in progress.
    /// </summary>
    private void ReloadWhenIdle()
    {
        if (!_operations.IsBusy)
        {
            _controller.RequestReload();
            return;
        }

        // The engine's directory watcher will pick up config.toml on its own, but it
        // applies only a short allow-list live: anything from placement, repair or
        // misplacement scanning needs a run started with the new configuration, and
        // that run would otherwise not happen until somebody restarts by hand.
        _logger.Info(ModuleName,
            $"Settings saved; they take effect once '{_operations.CurrentOperation}' finishes.");
        // The handler removes itself on the first idle notification, so one save causes at most
        // one deferred reload. Saving twice while busy subscribes twice, and both reloads then
        // run.
        _operations.StateChanged += OnOperationStateChanged;
    }

    private void OnOperationStateChanged(object? sender, OperationStateChangedEventArgs args)
    {
        // Only the transition to idle matters; busy notifications keep the subscription waiting.
        if (args.IsBusy) return;
        _operations.StateChanged -= OnOperationStateChanged;
        _controller.RequestReload();
    }

    private async void Save()
    {
        if (_isSaving) return;

        // The check runs before _isSaving is set and before anything is written. A refusal or a
        // "pick another folder" answer leaves both the configuration and the dialog untouched.
        if (!ConfirmHomesUsable()) return;

        _isSaving = true;
        SaveCommand.RaiseCanExecuteChanged();

        try
        {
            ApplyToWorkingCopy();

            // Nothing below runs if the save throws. Startup registration and the reload request
            // happen only after the file is on disk, and the dialog stays open showing the error.
            await _configService.SaveAsync(_working);

            // Re-load from disk and re-broadcast through the service, as the contract in
            // IConfigService asks.
            var reloaded = await _configService.LoadAsync();
            _rules.Invalidate();
            foreach (var warning in reloaded.Validate())
                _logger.Warning(ModuleName, warning);

            _logger.Info(ModuleName, "Settings saved.");

            // The registration is changed only when it differs, so an unchanged checkbox never
            // touches the startup entry.
            if (_startup.IsEnabled != StartWithWindows)
                _startup.SetEnabled(StartWithWindows);

            // The reload is requested before CloseRequested fires. If an operation is busy, the
            // handler stays subscribed after the dialog closes and reloads once the operation goes
            // idle.
            ReloadWhenIdle();
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
            _logger.Error(ModuleName, "Saving settings failed.", ex);
        }
        finally
        {
            _isSaving = false;
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    private void ApplyToWorkingCopy()
    {
        // Each launcher's client picks its own fastest drive, so one box for everything was
        // the wrong abstraction. A row left empty keeps whatever the configuration had.
        foreach (var row in LauncherHomes.Where(row => !string.IsNullOrWhiteSpace(row.Path)))
            _working.LauncherHomes[row.Launcher] = row.Path;

        // The Steam row above is authoritative for the library Steam installs into; this
        // keeps the legacy GUI fields reproducing it for any reader that still looks at them.
        if (!string.IsNullOrWhiteSpace(HomeLibrary))
        {
            _working.SteamLibraryPath = HomeLibrary;
            // The Steam home always comes first and the result is distinct ignoring case. For
            // example, a home of "D:\Steam" with libraries ["C:\Steam", "d:\steam"] gives
            // ["D:\Steam", "C:\Steam"].
            _working.SteamLibraries = new[] { HomeLibrary }
                .Concat(Libraries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // There is no download folder any more. A well-formed value here would still make the
        // engine grow another drive the way it grows the other three, quietly undoing the
        // user's include/exclude choice; whatever is in the configuration from now on is
        // ignored, and a file from an earlier release is overwritten the next time it is saved.
        _working.DownloadPath = string.Empty;
        _working.DownloadPaths = Array.Empty<string>();

        // Junction picking is replaced by the drives section; writing an empty list keeps a
        // save from bringing old entries back.
        _working.IncludeDirectories = Array.Empty<string>();

        var chosen = Drives.Where(drive => drive.IsSelected).ToList();
        // Existing targets are looked up in the old list before it is replaced. For example, a
        // newly ticked drive "E:" with no configured folder becomes "E:\ValdeRio".
        _working.Drives = chosen.Select(drive => new ValdeRio.Engine.Models.DriveTarget
        {
            // Keep the folder already configured for this drive; a newly chosen drive gets
            // one at its root.
            Path = _working.Drives.FirstOrDefault(known =>
                       string.Equals(known.DriveKey, drive.DriveKey, StringComparison.Ordinal))?.Path
                   ?? Path.Combine(drive.DriveKey + Path.DirectorySeparatorChar, "ValdeRio"),
            MaxUsageGB = drive.MaxUsageGB
        }).ToList();

        // Unchecking a drive does not forget it. Without this a drive that profiling
        // classified as unusable simply vanished from the bundle, and the next profile run
        // saw no rule for it and put game bytes straight back - so the click appeared not to
        // have worked until the run finished. Every volume the user did not pick is excluded,
        // including the system drive.
        var chosenKeys = chosen.Select(drive => drive.DriveKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Exclusion is computed from every volume Windows reports rather than from the rows shown,
        // so the system drive and drives the profiler never listed are excluded as well. If the
        // drive list cannot be read, ListAllDriveKeys returns nothing and no drive is excluded.
        _working.DriveRules.ExcludeDrives = ListAllDriveKeys()
            .Where(key => !chosenKeys.Contains(key))
            .ToArray();
    }

    /// <summary>
    /// Asks for the folder a launcher installs into. A Steam folder must be a Steam library
    /// and is added to the library list; any other launcher's folder is taken as it is.
    /// </summary>
    private void AddFolderFor(LauncherHomeRow row)
    {
        var path = _folderPicker.PickFolder("Choose the folder " + row.DisplayName + " installs into", row.Path);
        if (string.IsNullOrWhiteSpace(path)) return;

        if (string.Equals(row.Launcher, nameof(GamePlatform.Steam), StringComparison.OrdinalIgnoreCase))
        {
            var library = _steam.Describe(path);
            if (library is null)
            {
                StatusMessage = $"{path} does not contain a steamapps folder, so it is not a Steam library.";
                return;
            }

            path = library.Path;
            if (!Libraries.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
                Libraries.Add(path);
        }

        row.Offer(path);
        StatusMessage = $"{row.DisplayName} installs into {path}.";
    }

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>
    /// One row per launcher ValdeRio manages, each homed where that launcher's own client
    /// installs now. Offering every managed launcher, even one with no games on this PC, is
    /// what lets a player choose where new ones will go before installing them.
    /// </summary>
    private void LoadLauncherHomes(IReadOnlyList<string>? extraSteamLibraries = null)
    {
        // A home picked on screen but not yet saved survives a rebuild such as Detect's.
        var onScreen = LauncherHomes.ToDictionary(row => row.Launcher, row => row.Path, StringComparer.OrdinalIgnoreCase);

        // Handlers are detached before the rows are dropped, so discarded rows cannot keep
        // refilling the drive table.
        foreach (var stale in LauncherHomes) stale.HomeChanged -= OnLauncherHomeChanged;
        LauncherHomes.Clear();

        foreach (var platform in ManagedLaunchers())
        {
            var launcher = platform.ToString();

            // Only Steam is offered the Steam libraries; every other launcher is offered the
            // folders its installed games are in.
            var isSteam = platform == GamePlatform.Steam;
            var choices = isSteam
                ? Libraries.Concat(extraSteamLibraries ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : InstallFoldersOf(platform);

            // A non-blank home on screen wins, then a non-blank configured one. Otherwise Steam falls
            // back to the library loaded from the configuration, and any other launcher falls back
            // to its most-used install folder, or to empty when none is known.
            var chosen = onScreen.TryGetValue(launcher, out var picked) && !string.IsNullOrWhiteSpace(picked)
                ? picked
                : _working.LauncherHomes.TryGetValue(launcher, out var configured) && !string.IsNullOrWhiteSpace(configured)
                ? configured
                // A launcher with no configured home: Steam keeps the library loaded from the
                // configuration, any other launcher takes the folder most of its games are in.
                : isSteam
                    ? _homeLibrary
                    : choices.FirstOrDefault() ?? string.Empty;

            // Make sure the chosen folder is among the choices, and only once.
            if (!string.IsNullOrWhiteSpace(chosen) && !choices.Any(option =>
                    string.Equals(option, chosen, StringComparison.OrdinalIgnoreCase)))
                choices.Insert(0, chosen);

            var row = new LauncherHomeRow(
                launcher,
                HomeDrives.FriendlyName(launcher),
                choices,
                chosen);
            // The lambda captures this row, so each row's button picks a folder for its own
            // launcher.
            row.AddFolderCommand = new RelayCommand(_ => AddFolderFor(row));
            // The Drives table below shows which launcher's games a drive carries, and moving a
            // home changes that, so the table is refilled when a home does.
            row.HomeChanged += OnLauncherHomeChanged;
            LauncherHomes.Add(row);
        }

        // HomeLibrary is derived from the rows, so it changes whenever they are rebuilt.
        OnPropertyChanged(nameof(HomeLibrary));
    }

    private void OnLauncherHomeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HomeLibrary));
        LoadDrives();
    }

    /// <summary>
    /// The launchers enabled in the configuration, or Steam alone when none is.
    /// </summary>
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
    /// The folders this launcher's own installed games are in, most games first, so a drive
    /// carrying most of them is what gets offered as the launcher's home. Installs with no
    /// parent folder are dropped rather than offered as a home.
    /// </summary>
    private List<string> InstallFoldersOf(GamePlatform platform)
    {
        try
        {
            // This blocks on the adapter's async call. It runs on the thread building the dialog,
            // while the rows are loaded in the constructor and after Detect.
            return _adapters.GetAdapter(platform)
                .GetInstalledGamesAsync()
                .GetAwaiter().GetResult()
                .Select(game => ParentFolder(game.InstallPath))
                .Where(folder => folder is { Length: > 0 })
                .GroupBy(folder => folder!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(byFolder => byFolder.Count())
                .ThenBy(byFolder => byFolder.Key, StringComparer.OrdinalIgnoreCase)
                .Select(byFolder => byFolder.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.Warning(ModuleName, $"Could not ask {HomeDrives.FriendlyName(platform.ToString())} where it installs: {ex.Message}");
            return new List<string>();
        }
    }

    /// <summary>
    /// The folder ValdeRio would move a game into: an install folder's parent rather than the
    /// install itself.
    /// </summary>
    private static string? ParentFolder(string installPath)
    {
        try
        {
            // The trailing separator is trimmed first, so "D:\Games\X\" gives "D:\Games" and not
            // "D:\Games\X". A root such as "D:\" gives null and is then dropped.
            return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the same locator and merge the daemon uses on first run, so "add a library
    /// you missed" is one click here as well; anything reported beyond what the list
    /// already holds survives the next save, which builds Libraries back up from this.
    /// </summary>
    private async Task DetectLibrariesAsync()
    {
        try
        {
            var found = await _steam.DetectAsync().ConfigureAwait(true);

            var added = 0;
            foreach (var library in found)
            {
                if (Libraries.Any(existing => string.Equals(existing, library.Path, StringComparison.OrdinalIgnoreCase)))
                    continue;

                Libraries.Add(library.Path);
                added++;
            }

            LoadLauncherHomes();
            LoadDrives();

            StatusMessage = added == 0
                ? "Every Steam library is already listed."
                : $"Added {added} librar{(added == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not look for Steam libraries: {ex.Message}";
        }
    }

    private void MoveDrive(int offset)
    {
        var drive = SelectedDrive;
        if (drive is null) return;

        var from = Drives.IndexOf(drive);
        var to = from + offset;
        // Moving past either end is ignored instead of wrapping around.
        if (from < 0 || to < 0 || to >= Drives.Count) return;

        Drives.Move(from, to);
        // The moved row is re-selected, so repeated clicks keep moving the same drive.
        SelectedDrive = Drives[to];
    }

    /// <summary>
    /// Works on a copy rather than the instance <see cref="IConfigService"/> exposes, so
    /// Cancel genuinely cancels.
    /// </summary>
    private HydraConfig LoadWorkingCopy()
    {
        try
        {
            // When nothing is loaded yet, Current throws InvalidOperationException. Only that case
            // falls through to loading from disk; any other failure, that load's included, opens
            // the dialog on defaults.
            try
            {
                return _configService.Current.Clone();
            }
            catch (InvalidOperationException)
            {
                // This is a synchronous wait on a load, run during construction.
                return _configService.LoadAsync().GetAwaiter().GetResult().Clone();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ModuleName, "Could not read the configuration; editing defaults instead.", ex);
            return HydraConfig.CreateDefault();
        }
    }

    /// <summary>
    /// Read defensively: the service may have nothing loaded, and the dialog still has to
    /// open and explain what is missing rather than refuse to show.
    /// </summary>
    private IReadOnlyList<ManifestGameEntry> ManifestGames()
    {
        try
        {
            return _manifest.Current.Games;
        }
        catch
        {
            return Array.Empty<ManifestGameEntry>();
        }
    }

    private void LoadDrives()
    {
        // The home drive key comes from HomeLibrary, so changing the Steam home refills the table
        // without that drive.
        var homeKey = DriveRules.NormalizeDriveKey(HomeLibrary);

        // Preserve what is on screen: clearing and rebuilding from scratch would reset ticks
        // the user had already made and re-sort rows under their cursor.
        var existing = Drives.ToDictionary(drive => drive.DriveKey, StringComparer.OrdinalIgnoreCase);

        // And remember where each drive was, so rows keep their order when the table is refilled.
        var configured = _working.Drives
            .Select((drive, index) => (drive.DriveKey, index, drive.MaxUsageGB))
            .ToDictionary(item => item.DriveKey, StringComparer.Ordinal);
        var onScreen = Drives
            .Select((drive, index) => (drive.DriveKey, index))
            .ToDictionary(item => item.DriveKey, item => item.index, StringComparer.OrdinalIgnoreCase);

        Drives.Clear();

        var homes = HomeDrives.Derive(_working, ManifestGames());

        // Rows are ordered first by where they already sit on screen, then by their place in the
        // configured list, then fastest first, then largest first, so a refill never reshuffles
        // rows the user has arranged. The home drive is left out because it is never a target.
        foreach (var profile in _profiler.ProfileAll()
                     .Where(profile => !string.Equals(profile.DriveKey, homeKey, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(profile => onScreen.TryGetValue(profile.DriveKey, out var position)
                         ? position : int.MaxValue)
                     .ThenBy(profile => configured.TryGetValue(profile.DriveKey, out var item) ? item.index : int.MaxValue)
                     .ThenBy(profile => profile.SpeedRank)
                     .ThenByDescending(profile => profile.TotalBytes))
        {
            // A drive already on screen keeps the user's tick; a drive appearing for the first
            // time is ticked only if the configuration already lists it.
            var selected = existing.TryGetValue(profile.DriveKey, out var previous)
                ? previous.IsSelected
                : configured.ContainsKey(profile.DriveKey);

            // A drive not edited on screen keeps the limit it is configured with rather than
            // being written back as 0 on the next save.
            var maxUsage = existing.TryGetValue(profile.DriveKey, out var edited)
                ? edited.MaxUsageGB
                : configured.TryGetValue(profile.DriveKey, out var saved) ? saved.MaxUsageGB : 0;

            var drive = new DriveOption(profile, selected, maxUsage)
            {
                // Read here, when the table is being refilled anyway, rather than once at
                // window load: the launcher-home rows and the Detect button both change
                // what a row should say. Every trigger that can change the answer ends by
                // refilling this table.
                HomeFor = homes.FirstOrDefault(home =>
                              string.Equals(home.DriveKey, profile.DriveKey, StringComparison.OrdinalIgnoreCase))
                          ?.LauncherNames ?? string.Empty
            };
            drive.PropertyChanged += OnDriveToggled;
            Drives.Add(drive);
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private void OnDriveToggled(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Nothing further to do until Standard is involved: the bundle still counts at most two
        // drives, and ticking a third one without a Standard licence would show a toggle the
        // engine was about to ignore anyway.
        if (e.PropertyName != nameof(DriveOption.IsSelected)
            || sender is not DriveOption { IsSelected: true } drive
            || _licenseService.AllowsMultiDriveOptimization
            || Drives.Count(option => option.IsSelected) <= 1)
        {
            return;
        }

        // Untick the drive just ticked rather than an earlier one, so the user's first choice
        // survives. Setting IsSelected to false raises this handler again, and the IsSelected:
        // true pattern makes that second call return at once.
        drive.IsSelected = false;
        StatusMessage = "The free plan uses one extra drive. Standard uses all of them; Buy Standard is in the License card.";
    }

    private static long Step(long current, object? parameter, long minimum, long maximum)
    {
        // A string parameter such as "-10" gives the step. Anything else, including a non-numeric
        // string, steps by 1. The result is clamped, so from 4090 with "+10" the value becomes
        // 4096.
        var delta = parameter is string text && long.TryParse(text, out var parsed) ? parsed : 1;
        return Math.Clamp(current + delta, minimum, maximum);
    }

    /// <summary>
    /// The bundle's keys for every volume Windows knows about. Excluding exactly these is what
    /// lets a drive ValdeRio never examined (a USB stick, a network drive) keep its explicit
    /// rule across a save instead of quietly becoming eligible while this window is still open.
    /// </summary>
    internal static IEnumerable<string> ListAllDriveKeys()
    {
        try
        {
            // Keys that normalise to empty are dropped and duplicates collapse ignoring case. If
            // Windows cannot list drives, the result is empty.
            return DriveInfo.GetDrives()
                .Select(drive => DriveRules.NormalizeDriveKey(drive.Name))
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> DescribeOverrides(HydraConfig config)
    {
        foreach (var entry in config.PerGameOverrides.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            var parts = new List<string>();
            if (entry.Value.PreferredDrive is not null)
                parts.Add($"pinned to {entry.Value.PreferredDrive}");

            // Overrides are listed alphabetically ignoring case. Only a preferred drive adds
            // detail; an override without one shows just the game key.
            yield return parts.Count == 0 ? entry.Key : $"{entry.Key}  -  {string.Join("; ", parts)}";
        }
    }
}
