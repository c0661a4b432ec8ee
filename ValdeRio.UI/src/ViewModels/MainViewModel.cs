/*
 * Serves as the main window's view model. It turns events from the engine, status, manifest,
 * planning, scan and operation services into bindable properties and commands for the log, the
 * progress bar, the error banner, the tank drawing and the selected game. Events can arrive on any
 * thread, so handlers that touch bindable state hop onto the dispatcher through Invoke. Log lines
 * instead wait in a concurrent queue until a 150 ms dispatcher timer flushes them into a bounded
 * buffer. User actions on games pass through RunTankJobAsync, which lets one tank job run at a
 * time, hands it to the operation coordinator, then redraws the tank and re-checks for leftover
 * folders. Questions raised in the background are answered by delegates the window wires, or are
 * queued while HoldQuestions is set.
 */
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;
using ValdeRio.Engine.Discovery;
using ValdeRio.UI.Services;
using ValdeRio.UI.Views;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// The main window: the log, the engine's state, the tank and what can be
/// done to the selected game. Every action on a game runs through
/// <see cref="IOperationCoordinator"/>, one at a time.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Once the log buffer grows past 250,000 characters, TrimIfTooLong cuts from the front so that
    /// only the last 150,000 remain. The 100,000-character gap means a trim happens about once per
    /// 100,000 new characters, not on every append.
    /// </summary>
    private const int MaxStatusCharacters = 250_000;
    private const int TrimToCharacters = 150_000;
    /// <summary>
    /// Serves as both the text shown in the pin picker and the sentinel meaning "no pin".
    /// TankPinCommand and RunTankActionAsync compare against it ordinally, and RefreshTank always
    /// puts it first in TankPinChoices.
    /// </summary>
    public const string NoPin = "(let ValdeRio decide)";

    /// <summary>
    /// Modules whose status lines only reach the status line while an
    /// operation the user started is running.
    /// </summary>
    private static readonly HashSet<string> BackgroundModules = new(StringComparer.OrdinalIgnoreCase)
    {
        "Compactor", "DriveSelector", "Activity", "Space", "Installs", "Drives"
    };

    /// <summary>
    /// Each injected service is kept for the view model's lifetime. The constructor subscribes to
    /// events on several of them, and Dispose removes every one of those subscriptions.
    /// </summary>
    private readonly IHydraLogger _logger;
    private readonly IEngineController _controller;
    private readonly IConfigService _configService;
    private readonly IStatusService _status;
    private readonly IStartupScanService _startupScan;
    private readonly IFolderAccessService _folderAccess;
    private readonly IElevatedSwap _swap;
    private readonly ILauncherActivity _launcherActivity;
    private readonly IOperationCoordinator _operations;
    private readonly ISpaceManager _space;
    private readonly IStoragePlanningService _planning;
    private readonly IHydraManifestService _manifest;
    private readonly IRuleResolver _rules;
    private readonly IDriveProfiler _profiler;
    private readonly ISteamLibraryLocator _steam;
    private readonly ILicenseService _license;
    /// <summary>
    /// Filled in by BuildPreviewAsync, which finishes off the UI thread. RefreshTank reads it only
    /// while setup is not complete, and it stays unset if building the preview threw.
    /// </summary>
    private TankPreview.Result _preview;

    /// <summary>Set once the preview attempt has finished, whether or not it
    /// produced a tank.</summary>
    private bool _previewDone;
    /// <summary>
    /// Track marks a user-started job for as long as it runs. IsUserFacing is asked in
    /// OnStatusChanged to decide whether background modules may take the status line.
    /// </summary>
    private readonly IUserOperationTracker _tracker;
    /// <summary>
    /// Each tank job tells it about user activity before starting. RefreshBackgroundActivity reads
    /// its last pass for the activity line.
    /// </summary>
    private readonly IMaintenanceScheduler _compactor;
    /// <summary>
    /// This timer flushes queued log lines, and its Dispatcher is also the UI dispatcher used by
    /// Invoke, HoldQuestions, GameSearchPick and OrganizeNowAsync. That is the dispatcher of the
    /// thread that ran the constructor.
    /// </summary>
    private readonly DispatcherTimer _flushTimer;
    /// <summary>
    /// Log entries can be raised on any thread. They are only enqueued here, so the StringBuilder
    /// is touched solely on the UI thread, by FlushPendingLines.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingLines = new();
    /// <summary>
    /// Written only by AppendLine and FlushPendingLines, both of which run on the UI thread. Each
    /// write is followed by TrimIfTooLong.
    /// </summary>
    private readonly StringBuilder _statusBuffer = new();

    private bool _isRunning;
    private bool _disposed;
    private string _statusMessage = "Idle.";
    private string _progressTitle = string.Empty;
    private double? _progressPercent;
    private bool _isProgressVisible;
    private string? _errorMessage;
    private string? _errorDetail;
    private string _backgroundActivity = string.Empty;
    private WorkSummary _work = WorkSummary.Empty;
    private string _homeCaption = string.Empty;
    private TankSnapshot _tank = TankSnapshot.Empty;
    private MoveProgress? _tankMove;
    private string? _selectedTankPath;
    private string _selectedPin = NoPin;
    /// <summary>
    /// Set for the whole of one RunTankJobAsync call. While it is true, every tank command's
    /// CanExecute is false and a further tank job returns without running.
    /// </summary>
    private bool _tankBusy;
    /// <summary>
    /// Holds the latest FindOrphansAsync result, which is passed to TankSnapshotBuilder and read by
    /// HasLeftovers. The check time starts at MinValue, so the first unforced refresh is not held
    /// back by the 30 second wait.
    /// </summary>
    private IReadOnlyList<OrphanFolder> _orphans = Array.Empty<OrphanFolder>();
    private DateTime _orphansCheckedUtc = DateTime.MinValue;
    /// <summary>
    /// Keeps orphan scans from overlapping. It is set on the UI thread before Task.Run and cleared
    /// in that task's finally block.
    /// </summary>
    private bool _orphanScanRunning;
    private IReadOnlyList<TankGame> _blockedGames = Array.Empty<TankGame>();
    private Func<IReadOnlyList<string>, IReadOnlyList<FolderHold>, bool>? _confirmMoveWithAdmin;

    /// <summary>The pin picker's entries, recomputed after every refresh of the tank.</summary>
    public ObservableCollection<string> TankPinChoices { get; } = new();

    /// <summary>
    /// Stores the services, then builds the commands with their CanExecute rules and subscribes to
    /// service events. Next it starts the flush timer and draws the tank once. Before setup, it
    /// also starts building the preview in the background without awaiting it.
    /// </summary>
    public MainViewModel(
        IHydraLogger logger,
        IEngineController controller,
        IConfigService configService,
        IStatusService status,
        IStartupScanService startupScan,
        IOperationCoordinator operations,
        ISpaceManager space,
        IUserOperationTracker tracker,
        IMaintenanceScheduler compactor,
        IStoragePlanningService planning,
        IHydraManifestService manifest,
        IRuleResolver rules,
        IDriveProfiler profiler,
        ISteamLibraryLocator steam,
        ILicenseService license,
        IFolderAccessService folderAccess,
        IElevatedSwap swap,
        ILauncherActivity launcherActivity)
    {
        _launcherActivity = launcherActivity;
        _logger = logger;
        _controller = controller;
        _configService = configService;
        _status = status;
        _startupScan = startupScan;
        _folderAccess = folderAccess;
        _swap = swap;
        _operations = operations;
        _space = space;
        _tracker = tracker;
        _compactor = compactor;
        _planning = planning;
        _manifest = manifest;
        _rules = rules;
        _profiler = profiler;
        _steam = steam;
        _license = license;

        // IsSetUp comes from the config, not from a notifying field, so RefreshTank raises this
        // command's CanExecuteChanged after each redraw.
        LaunchCommand = new RelayCommand(
            _ => ToggleEngine(),
            _ => IsSetUp);

        DismissErrorCommand = new RelayCommand(_ => DismissError());
        // Each CanExecute check recomputes the blocked folders and the processes holding them, and
        // asks the access service and the launcher activity service again.
        MoveWithAdminCommand = new RelayCommand(_ => MoveWithAdminAsync(), _ => CanMoveWithAdmin && !_tankBusy);
        // The command is disabled once a cancel is in progress. OnOperationStateChanged re-raises
        // its CanExecute when the coordinator's state changes.
        StopOperationCommand = new RelayCommand(_ => _operations.Cancel(),
            _ => _operations.IsBusy && !_operations.IsCancelling);

        // Store is offered for a game that is at home (Where is null), in its own library, or left
        // alone. StoreAsync first marks a left-alone game as managed again.
        TankStoreCommand = new RelayCommand(
            _ => RunTankActionAsync(TankAction.Store),
            _ => CanActOn(game => game.Where == null || game.InPlace || game.LeftAlone));
        TankBringHomeCommand = new RelayCommand(
            _ => RunTankActionAsync(TankAction.BringHome),
            _ => CanActOn(game => game.IsStored));
        TankLeaveAloneCommand = new RelayCommand(
            _ => RunTankActionAsync(TankAction.LeaveAlone),
            _ => CanActOn(game => !game.LeftAlone));
        TankUnpinCommand = new RelayCommand(
            _ => RunTankActionAsync(TankAction.Unpin),
            _ => CanActOn(game => game.Pin != null));
        // Pinning needs a drive chosen in the picker other than NoPin. The SelectedPin setter
        // re-raises this command whenever the choice changes.
        TankPinCommand = new RelayCommand(
            _ => RunTankActionAsync(TankAction.Pin),
            _ => CanActOn(game => !string.Equals(SelectedPin, NoPin, StringComparison.Ordinal)));
        CleanUpLeftoversCommand = new RelayCommand(
            _ => CleanUpLeftoversAsync(),
            _ => !_tankBusy && HasLeftovers);

        OrganizeNowCommand = new RelayCommand(_ => OrganizeNowAsync(), _ => !_tankBusy && IsSetUp);
        // Counts stored games in the current snapshot, so the command is enabled only while at
        // least one game is stored.
        BringAllHomeCommand = new RelayCommand(_ => BringAllHomeAsync(),
            _ => !_tankBusy && IsSetUp && Tank.Games.Any(g => g.IsStored));
        OpenFolderCommand = new RelayCommand(_ => OpenFolder(), _ => SelectedGame != null);
        // These handlers run on whichever thread raises the event. Each one that changes bindable
        // state goes through Invoke, while OnEntryLogged only enqueues the line.
        _logger.EntryLogged += OnEntryLogged;
        _controller.StateChanged += OnEngineStateChanged;
        _status.StatusChanged += OnStatusChanged;
        _status.ProgressChanged += OnProgressChanged;
        _status.ErrorReported += OnErrorReported;
        _status.WorkChanged += OnWorkChanged;
        _status.MoveChanged += OnMoveChanged;
        _manifest.ManifestChanged += OnManifestChanged;
        _planning.DecompressionFailed += OnDecompressionFailed;
        _startupScan.NewInstallsDetected += OnNewInstallsDetected;
        _startupScan.OtherLibraryInstallsDetected += OnOtherLibraryInstallsDetected;
        _operations.StateChanged += OnOperationStateChanged;

        // At Background priority, flushes wait behind input and rendering. With a 150 ms interval,
        // log lines are batched into about seven property notifications a second at most.
        _flushTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        _flushTimer.Tick += (_, _) => FlushPendingLines();
        _flushTimer.Start();

        // Draws the live tank straight away. When the preview finishes, BuildPreviewAsync redraws
        // with it, and that method catches its own exceptions.
        RefreshTank();
        if (!IsSetUp)
        {
            BuildPreviewAsync();
        }
        // Dispose removes this subscription together with the others.
        _controller.ConfigurationReloaded += OnConfigurationReloaded;

        // These lines go straight into the buffer through AppendLine, so they come before any log
        // lines still waiting for the flush timer.
        AppendLine($"Config file: {_configService.ConfigFilePath}");
        AppendLine($"Log file:    {_logger.LogFilePath}");
        AppendLine("The engine starts by itself once setup is complete.");
    }

    public RelayCommand LaunchCommand { get; }

    /// <summary>Read-only to the view; the ViewModel appends through
    /// <see cref="AppendLine"/> so it can bound the buffer at the same time.</summary>
    public string StatusText => _statusBuffer.ToString();

    /// <summary>
    /// Mirrors the engine state pushed by OnEngineStateChanged. It notifies every property derived
    /// from it, because those are computed on read.
    /// </summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(IsStopped));
                OnPropertyChanged(nameof(EngineStateDetail));
                OnPropertyChanged(nameof(ActivityHeadline));
            }
        }
    }

    public bool IsStopped => !IsRunning;

    public string WindowTitle => "ValdeRio";

    /// <summary>
    /// Checks in this order: not set up, then a move caption, then the coordinator's current
    /// operation, then "working" if that name is null, then the idle text. For example, a running
    /// engine with no move while "Organizing games" runs shows "Organizing games".
    /// </summary>
    public string EngineStateDetail
    {
        get
        {
            if (!IsSetUp)
            {
                return "not set up yet";
            }

            return IsRunning
                ? MoveCaption ?? (_operations.IsBusy ? _operations.CurrentOperation ?? "working" : "watching for new installs")
                : "not running";
        }
    }

    public bool IsSetUp
    {
        // If reading Current throws InvalidOperationException, the app counts as not set up.
        // Bindings and CanExecute checks then get false instead of an exception.
        get { try { return _configService.Current.SetupCompleted; } catch (InvalidOperationException) { return false; } }
    }

    /// <summary>True once there is a layout to draw: the config is set up,
    /// or the preview attempt has finished.</summary>
    public bool TankReady => IsSetUp || _previewDone;

    // -------------------------------------------------------------------
    // Licensing
    // -------------------------------------------------------------------

    public string TierBadgeText => _license.GetUserTier() == UserTier.Free ? "FREE" : "STANDARD";

    public string TierBadgeToolTip => _license.GetUserTier() == UserTier.Free
        ? "The free plan: one launcher and one drive, sorted when you press Organize now. Standard sorts everything automatically; get it from Settings, under License."
        : "Standard: every drive and launcher, sorted automatically.";

    /// <summary>Shown only on the free plan.</summary>
    public bool ShowTierBadge => _license.GetUserTier() == UserTier.Free;

    /// <summary>
    /// The three tier properties are computed on read from the license service and nothing notifies
    /// them on its own. Callers invoke this after the tier may have changed.
    /// </summary>
    public void RefreshTierBadge()
    {
        OnPropertyChanged(nameof(TierBadgeText));
        OnPropertyChanged(nameof(TierBadgeToolTip));
        OnPropertyChanged(nameof(ShowTierBadge));
    }

    // -------------------------------------------------------------------
    // Preview: the shape of the tank before setup. Nothing runs against it.
    // -------------------------------------------------------------------

    private async Task BuildPreviewAsync()
    {
        // ConfigureAwait(false) lets the rest of this method, including finally, run on a worker
        // thread, so the redraw is sent through Invoke. _previewDone is set even when building
        // failed, so TankReady turns true and the live tank, possibly empty, is drawn instead.
        try
        {
            _preview = await TankPreview.BuildAsync(_steam, _profiler, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Warning("Main", $"Could not build the preview tank: {exception.Message}");
        }
        finally
        {
            _previewDone = true;
            Invoke(() =>
            {
                RefreshTank();
                OnPropertyChanged(nameof(TankReady));
            });
        }
    }

    /// <summary>
    /// Reads the controller's own IsRunning rather than this view model's copy, so a state event
    /// not yet dispatched cannot flip the toggle the wrong way.
    /// </summary>
    private void ToggleEngine()
    {
        if (_controller.IsRunning)
        {
            AppendLine("Stop requested.");
            _controller.RequestStop();
        }
        else
        {
            AppendLine("Launch requested.");
            _controller.RequestStart();
        }
    }

    public RelayCommand DismissErrorCommand { get; }

    /// <summary>Refreshed with the tank. Empty almost always.</summary>
    public IReadOnlyList<TankGame> BlockedGames
    {
        get => _blockedGames;
        private set
        {
            // Whenever a different list is assigned, the derived headline, detail and admin
            // availability are notified and the admin command's CanExecute is checked again.
            if (SetProperty(ref _blockedGames, value))
            {
                OnPropertyChanged(nameof(HasBlockedGames));
                OnPropertyChanged(nameof(BlockedHeadline));
                OnPropertyChanged(nameof(BlockedDetail));
                OnPropertyChanged(nameof(CanMoveWithAdmin));
                MoveWithAdminCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasBlockedGames => _blockedGames.Count > 0;

    /// <summary>
    /// One game gives a sentence with its name, for example "Foo cannot be moved off its drive.".
    /// Three games give "3 games cannot be moved off their drives.".
    /// </summary>
    public string BlockedHeadline =>
        _blockedGames.Count switch
        {
            0 => string.Empty,
            1 => $"{_blockedGames[0].Name} cannot be moved off its drive.",
            _ => $"{_blockedGames.Count} games cannot be moved off their drives."
        };

    /// <summary>
    /// Groups games by their exact Blocked text. Games A and B with reason X and game C with reason
    /// Y become "A, B — X" and "C — Y" on separate lines.
    /// </summary>
    public string BlockedDetail => string.Join(
        "\n",
        _blockedGames.GroupBy(game => game.Blocked, StringComparer.Ordinal)
            .Select(group => $"{string.Join(", ", group.Select(game => game.Name))} — {group.Key}"));

    /// <summary>The distinct parent folders of the blocked games that this
    /// process cannot create entries in, deduplicated case-insensitively,
    /// in game order.</summary>
    private IReadOnlyList<string> FoldersNeedingAccess =>
        _blockedGames
            .Where(game => !string.IsNullOrEmpty(game.VirtualPath))
            .Select(game => Path.GetDirectoryName(game.VirtualPath))
            .Where(folder => !string.IsNullOrWhiteSpace(folder) && !_folderAccess.CanCreateEntriesIn(folder!))
            .Select(folder => folder!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Every process holding a blocked game's folder, in game
    /// order, each listed once.</summary>
    private IReadOnlyList<FolderHold> HoldsOnBlockedGames =>
        _blockedGames
            .Where(game => !string.IsNullOrEmpty(game.VirtualPath))
            .Select(game => _launcherActivity.HoldOn(game.VirtualPath))
            .Where(hold => hold is not null)
            .Select(hold => hold!)
            .Distinct()
            .ToList();

    /// <summary>Available only when there is something for administrator
    /// access to fix: a folder to take over, or a holder to name.</summary>
    public bool CanMoveWithAdmin =>
        HasBlockedGames && (FoldersNeedingAccess.Count > 0 || HoldsOnBlockedGames.Count > 0) && _swap.IsAvailable;

    /// <summary>
    /// Raised again from the BlockedGames setter and from RaiseTankCommands, because its rule reads
    /// both the blocked list and _tankBusy.
    /// </summary>
    public RelayCommand MoveWithAdminCommand { get; }

    /// <summary>
    /// Wired by the window the same way the confirmations are: describing
    /// what an administrator window would do to a system belongs where
    /// dialogs live, not in the ViewModel. Arguments are the folders to
    /// take over and the processes to remove first; true means proceed.
    /// </summary>
    public Func<IReadOnlyList<string>, IReadOnlyList<FolderHold>, bool>? ConfirmMoveWithAdminRequested
    {
        get => _confirmMoveWithAdmin;
        set => _confirmMoveWithAdmin = value;
    }

    /// <summary>Records the version the user has seen.</summary>
    public async Task RememberVersionSeenAsync(string version)
    {
        // Edits a clone, so the live config object changes only through the reload that follows
        // the save. A failed save or load is logged as a warning and nothing is thrown.
        try
        {
            var next = _configService.Current.Clone();
            next.LastSeenVersion = version;
            await _configService.SaveAsync(next).ConfigureAwait(false);

            // Saving only writes the file; without this nothing in memory
            // changes.
            await _configService.LoadAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Warning("Main", $"Could not record the version seen: {exception.Message}");
        }
    }

    private async Task MoveWithAdminAsync()
    {
        // Takes these lists before the dialog opens, so the confirmation and the job cover the
        // same games. The stuck list is every blocked game with a path, not only those whose
        // folder needs access.
        var stuck = _blockedGames.Where(game => !string.IsNullOrEmpty(game.VirtualPath)).ToList();
        var folders = FoldersNeedingAccess;
        var holds = HoldsOnBlockedGames;

        // Returns silently when there is nothing for administrator access to fix. This matches
        // what CanMoveWithAdmin checks.
        if (stuck.Count == 0 || (folders.Count == 0 && holds.Count == 0))
        {
            return;
        }

        // If no handler is wired, the move goes ahead without asking. Only an explicit false from
        // the dialog stops it.
        var confirm = ConfirmMoveWithAdminRequested;
        if (confirm is not null && !confirm(folders, holds))
        {
            StatusMessage = "Nothing was changed.";
            return;
        }

        // PlaceGameAsync is called here with its last argument true, whereas Store, Pin and the
        // decompression move pass false.
        await RunTankJobAsync("Moving with administrator",
            async token =>
            {
                var moved = 0;
                foreach (var game in stuck)
                {
                    // Cancellation is checked between games, so a stop request ends the loop
                    // before the next game and keeps the moves already made.
                    token.ThrowIfCancellationRequested();
                    if (await _planning.PlaceGameAsync(game.VirtualPath!, null, token, true)
                        .ConfigureAwait(false))
                    {
                        moved++;
                    }
                }

                // For example, three stuck games with two placed gives "2 of 3 game(s) moved; the
                // rest are still where they were.".
                _status.SetStatus("Main", moved == stuck.Count
                    ? $"{moved} game(s) moved."
                    : $"{moved} of {stuck.Count} game(s) moved; the rest are still where they were.");
            }).ConfigureAwait(true);

        // Runs even when RunTankJobAsync returned early because another tank job held _tankBusy.
        RefreshBlockedGames();
    }

    /// <summary>
    /// Any game in the current snapshot with non-empty Blocked text counts as blocked.
    /// </summary>
    public void RefreshBlockedGames()
    {
        BlockedGames = Tank.Games.Where(game => !string.IsNullOrEmpty(game.Blocked)).ToList();
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string ProgressTitle
    {
        get => _progressTitle;
        private set => SetProperty(ref _progressTitle, value);
    }

    /// <summary>
    /// Null while visible means the bar is indeterminate. ProgressValue then falls back to 0 so the
    /// binding always has a number.
    /// </summary>
    public double? ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            if (SetProperty(ref _progressPercent, value))
            {
                OnPropertyChanged(nameof(ProgressValue));
                OnPropertyChanged(nameof(IsProgressIndeterminate));
            }
        }
    }

    public double ProgressValue => ProgressPercent ?? 0;

    /// <summary>
    /// Indeterminate only while the bar is shown, so a hidden bar with no percent does not animate.
    /// </summary>
    public bool IsProgressIndeterminate => IsProgressVisible && ProgressPercent == null;

    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        private set
        {
            if (SetProperty(ref _isProgressVisible, value))
            {
                OnPropertyChanged(nameof(IsProgressIndeterminate));
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from this text, so it is notified with it.
        private set { if (SetProperty(ref _errorMessage, value)) { OnPropertyChanged(nameof(HasError)); } }
    }

    public string? ErrorDetail
    {
        get => _errorDetail;
        private set { if (SetProperty(ref _errorDetail, value)) { OnPropertyChanged(nameof(HasErrorDetail)); } }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasErrorDetail => !string.IsNullOrEmpty(ErrorDetail);

    /// <summary>
    /// Wired by the window to a dialog box. Nullable so a ViewModel that is
    /// asked without one declines harmlessly instead of throwing.
    /// </summary>
    public Func<NewInstallsDetectedEventArgs, StoreDecision>? ConfirmOptimizeRequested { get; set; }
    /// <summary>
    /// With no handler wired, AskOtherLibrary treats the answer as Ignore and AskDecompress treats
    /// it as Skip.
    /// </summary>
    public Func<OtherLibraryInstallsDetectedEventArgs, OtherLibraryDecision>? ConfirmOtherLibraryRequested { get; set; }
    public Func<DecompressionFailedEventArgs, DecompressDecision>? ConfirmDecompressRequested { get; set; }

    /// <summary>
    /// Sent to the UI thread and, during the walkthrough, queued until HoldQuestions is released.
    /// </summary>
    private void OnDecompressionFailed(object? sender, DecompressionFailedEventArgs args)
    {
        Invoke(() => AskOrHold(() => AskDecompress(args)));
    }

    private void AskDecompress(DecompressionFailedEventArgs args)
    {
        // Skip matches none of the cases below, so declining or having no dialog leaves the game
        // untouched.
        var decision = ConfirmDecompressRequested?.Invoke(args) ?? DecompressDecision.Skip;
        switch (decision)
        {
            case DecompressDecision.KeepCompressed:
                // The returned task is discarded, and the status message is set without waiting
                // for it.
                _ = _planning.KeepCompressedAsync(args.VirtualPath, true);
                StatusMessage = $"{args.Name} stays compressed. It runs as it is, with slower loads.";
                break;
            case DecompressDecision.RetryWithMore:
                // Not awaited, because RunTankJobAsync reports its own failures. If another tank
                // job is running, it returns at once and this choice has no effect.
                RunTankJobAsync(
                    $"Decompressing {args.Name}",
                    async token =>
                    {
                        if (!await _planning.DecompressGameAsync(args.VirtualPath, token).ConfigureAwait(false))
                        {
                            _status.SetStatus("Main", $"{args.Name} still could not be decompressed.");
                        }
                    });
                break;
            case DecompressDecision.Move:
                // Passes no target drive, so the planner picks where the game goes. The message
                // covers a false result, when the game stays put.
                RunTankJobAsync(
                    $"Moving {args.Name}",
                    async token =>
                    {
                        if (!await _planning.PlaceGameAsync(args.VirtualPath, null, token, false)
                            .ConfigureAwait(false))
                        {
                            _status.SetStatus("Main", $"{args.Name} stayed where it is; no faster drive has room.");
                        }
                    });
                break;
        }
    }

    /// <summary>
    /// Only the Message is used here. The Module name decides whether the line may show at all.
    /// </summary>
    private void OnStatusChanged(object? sender, StatusUpdate update)
    {
        Invoke(() =>
        {
            // A background module's line only takes the status line while
            // an operation the user started is running.
            if (BackgroundModules.Contains(update.Module) && !_tracker.IsUserFacing(_operations.CurrentOperation))
            {
                return;
            }

            StatusMessage = update.Message;
        });
    }

    /// <summary>The progress bar: what is running right now.</summary>
    private void OnProgressChanged(object? sender, ProgressUpdate update)
    {
        Invoke(() =>
        {
            IsProgressVisible = update.IsActive;
            // With a Detail, the title becomes for example "Copying - 3 of 10". Without one, it is
            // just the Title.
            ProgressTitle = string.IsNullOrEmpty(update.Detail)
                ? update.Title
                : $"{update.Title} - {update.Detail}";
            ProgressPercent = update.Percent;
            // ActivityHeadline falls back to ProgressTitle, so it is notified each time progress
            // changes.
            OnPropertyChanged(nameof(ActivityHeadline));
        });
    }

    /// <summary>A dismissable banner for a failure the user needs to see in full.</summary>
    private void OnErrorReported(object? sender, HydraError error)
    {
        Invoke(() =>
        {
            // The message is also copied to the status line, so it stays visible after the banner
            // is dismissed.
            ErrorMessage = error.Message;
            ErrorDetail = error.Detail;
            StatusMessage = error.Message;
        });
    }

    /// <summary>
    /// Clears the banner here and tells the status service, so it does not report the same error
    /// again.
    /// </summary>
    private void DismissError()
    {
        ErrorMessage = null;
        ErrorDetail = null;
        _status.ClearError();
    }

    /// <summary>Held across the walkthrough so its highlighted step is not
    /// jumped by a dialog that steals the screen. Anything asked meanwhile
    /// waits its turn rather than being lost.</summary>
    public bool HoldQuestions
    {
        get => _holdQuestions;
        // Releasing the hold posts FlushHeldQuestions at ApplicationIdle. Held dialogs therefore
        // open only after the code that released the hold has finished and the dispatcher is idle.
        // Turning the hold on has no effect on a dialog already open.
        set
        {
            _holdQuestions = value;
            if (!value && _heldQuestions.Count > 0)
            {
                _flushTimer.Dispatcher.BeginInvoke((Action)FlushHeldQuestions, DispatcherPriority.ApplicationIdle);
            }
        }
    }

    private bool _holdQuestions;
    /// <summary>
    /// A FIFO queue of pending asks, touched only on the UI thread because every caller of
    /// AskOrHold is already inside Invoke.
    /// </summary>
    private readonly Queue<Action> _heldQuestions = new();

    /// <summary>
    /// Either asks now or queues the ask, logging one line for each question held.
    /// </summary>
    private void AskOrHold(Action ask)
    {
        if (_holdQuestions)
        {
            _heldQuestions.Enqueue(ask);
            AppendLine("A question is waiting until the tour is over.");
        }
        else
        {
            ask();
        }
    }

    private void FlushHeldQuestions()
    {
        // The hold is re-checked before each question, so if a dialog turns the hold back on, the
        // rest keep waiting in their original order.
        while (!_holdQuestions && _heldQuestions.Count > 0)
        {
            _heldQuestions.Dequeue()();
        }
    }

    private void OnNewInstallsDetected(object? sender, NewInstallsDetectedEventArgs args)
    {
        Invoke(() => AskOrHold(() => AskNewInstalls(args)));
    }

    private void AskNewInstalls(NewInstallsDetectedEventArgs args)
    {
        // With no dialog wired, the answer is Skip and the games are left at home.
        var decision = ConfirmOptimizeRequested?.Invoke(args) ?? StoreDecision.Skip;

        if (decision == StoreDecision.Skip)
        {
            AppendLine($"{args.Installs.Count} game(s) left at home.");
            StatusMessage = $"{args.Installs.Count} game(s) were left at home.";
            return;
        }

        // Always saves the setting in the background and still organizes this batch.
        if (decision == StoreDecision.Always)
        {
            RememberStoreWithoutAsking();
        }

        // One install gives "Storing Foo", several give "Storing 3 games". The paths are passed as
        // approved, so the planner may move these home installs.
        QueueOrganize(
            args.Installs.Count == 1 ? $"Storing {args.Installs[0].Name}" : $"Storing {args.Installs.Count} games",
            args.Installs.Select(install => install.Path).ToList());
    }

    private void OnOtherLibraryInstallsDetected(object? sender, OtherLibraryInstallsDetectedEventArgs args)
    {
        Invoke(() => AskOrHold(() => AskOtherLibrary(args)));
    }

    private void AskOtherLibrary(OtherLibraryInstallsDetectedEventArgs args)
    {
        // A missing dialog counts as Ignore, which leads to the user being asked again next time.
        var decision = ConfirmOtherLibraryRequested?.Invoke(args) ?? OtherLibraryDecision.Ignore;
        // The task is discarded, and HandleOtherLibraryDecisionAsync catches and logs its own
        // failures.
        _ = HandleOtherLibraryDecisionAsync(args, decision);
    }

    private async Task HandleOtherLibraryDecisionAsync(
        OtherLibraryInstallsDetectedEventArgs args,
        OtherLibraryDecision decision)
    {
        try
        {
            // ConfigureAwait(true) keeps the switch below on the UI thread, where AppendLine
            // writes the buffer.
            await _startupScan.ApplyOtherLibraryDecisionAsync(args.Installs, decision).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.Error("Main", "Could not record the decision about games in other libraries.", exception);
            // If the decision cannot be recorded, no organize is queued and nothing is logged to
            // the window.
            return;
        }

        switch (decision)
        {
            case OtherLibraryDecision.Manage:
            case OtherLibraryDecision.Always:
                // Unlike AskNewInstalls, no paths are passed as approved. The planner works from
                // the decision the scan service has just recorded.
                QueueOrganize(args.Installs.Count == 1
                    ? $"Storing {args.Installs[0].Name}"
                    : $"Storing {args.Installs.Count} games");
                break;
            case OtherLibraryDecision.Leave:
                AppendLine($"{args.Installs.Count} game(s) in other libraries left where they are.");
                break;
            default:
                AppendLine($"{args.Installs.Count} game(s) in other libraries left for now; you will be asked again next time.");
                break;
        }
    }

    /// <summary>
    /// Unlike RunTankJobAsync, this neither sets _tankBusy nor tracks the operation. The RunAsync
    /// task is discarded, so this method returns before the organize starts.
    /// </summary>
    private void QueueOrganize(string operationName, IReadOnlyCollection<string>? approvedAtHome = null)
    {
        // The coordinator runs one operation at a time. This only tells the log that the new one
        // will wait.
        if (_operations.IsBusy)
        {
            AppendLine($"{operationName} is queued behind '{_operations.CurrentOperation}' and will start once that finishes.");
        }

        _ = _operations.RunAsync(operationName, async token =>
        {
            var plan = await _planning.PlanAsync(token, approvedAtHome).ConfigureAwait(false);
            // A plan with no moves finishes with a status line and nothing is applied.
            if (plan.MovesNeeded == 0)
            {
                _status.SetStatus("Main", "Every game is already where it belongs.");
                return;
            }

            // Applied with false, while OrganizeNowAsync passes true for the same argument.
            var result = await _planning.ApplyAsync(plan, false, token).ConfigureAwait(false);
            _status.SetStatus("Main", result.Describe());
        });
    }

    /// <summary>
    /// On the UI thread the action runs inline, so it keeps its order relative to the surrounding
    /// code. From any other thread it is posted and runs later.
    /// </summary>
    private void Invoke(Action action)
    {
        var dispatcher = _flushTimer.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke, not Invoke: this runs on worker threads and the UI
            // must never be able to wait on them.
            dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Runs on whichever thread logged the entry. There is no dispatcher hop per entry, because the
    /// timer picks the lines up in batches.
    /// </summary>
    private void OnEntryLogged(object? sender, LogEntry entry)
    {
        _pendingLines.Enqueue(entry.ToDisplayLine());
    }

    /// <summary>
    /// A reload can change setup state, drives and rules, so the tank is rebuilt on the UI thread.
    /// </summary>
    private void OnConfigurationReloaded(object? sender, EventArgs args) => Invoke(RefreshTank);

    private void OnEngineStateChanged(object? sender, EngineStateChangedEventArgs args)
    {
        Invoke(() =>
        {
            // The tank is redrawn along with the flag, because EngineStateDetail and the live
            // snapshot depend on the engine's state.
            IsRunning = args.IsRunning;
            RefreshTank();
        });
    }

    // -------------------------------------------------------------------
    // The tank
    // -------------------------------------------------------------------

    public TankSnapshot Tank
    {
        get => _tank;
        private set
        {
            // The search results are derived from Tank.Games on read, so a new snapshot notifies
            // them.
            if (SetProperty(ref _tank, value))
            {
                OnPropertyChanged(nameof(GameSearchResults));
                OnPropertyChanged(nameof(HasGameSearchResults));
                OnPropertyChanged(nameof(HasNoGameSearchResults));
            }
        }
    }

    /// <summary>Null once the move has finished.</summary>
    public MoveProgress? TankMove
    {
        get => _tankMove;
        private set
        {
            // MoveCaption, ActivityHeadline and EngineStateDetail all prefer the move caption, so
            // all three are notified.
            if (SetProperty(ref _tankMove, value))
            {
                OnPropertyChanged(nameof(MoveCaption));
                OnPropertyChanged(nameof(ActivityHeadline));
                OnPropertyChanged(nameof(EngineStateDetail));
            }
        }
    }

    /// <summary>
    /// For example, a Relocate of Foo to drive D at 42.6 percent reads "Moving Foo to D · 43%",
    /// since the 0 format rounds. Kinds not listed fall into the Storing wording.
    /// </summary>
    public string? MoveCaption => TankMove is { } move
        ? move.Kind switch
        {
            MoveKind.PromoteToHome => $"Bringing {GameNameAt(move.VirtualPath)} home · {move.Percent:0}%",
            MoveKind.CompressInPlace => $"Compressing {GameNameAt(move.VirtualPath)} on {move.TargetDriveKey} · {move.Percent:0}%",
            MoveKind.DecompressInPlace => $"Decompressing {GameNameAt(move.VirtualPath)} on {move.TargetDriveKey} · {move.Percent:0}%",
            MoveKind.Relocate => $"Moving {GameNameAt(move.VirtualPath)} to {move.TargetDriveKey} · {move.Percent:0}%",
            _ => $"Storing {GameNameAt(move.VirtualPath)} on {move.TargetDriveKey} · {move.Percent:0}%"
        }
        : null;

    private string GameNameAt(string virtualPath)
    {
        // Normalizes both paths, so trailing separators or relative forms still match. If no game
        // matches, the last path segment is used, for example "Foo" from C:\Games\Foo.
        return Tank.Games.FirstOrDefault(game => string.Equals(NormalizeKey(game.VirtualPath), NormalizeKey(virtualPath),
                StringComparison.OrdinalIgnoreCase))?.Name
               ?? Path.GetFileName(virtualPath);
    }

    public string? SelectedTankPath
    {
        get => _selectedTankPath;
        set
        {
            // Every selection-derived property and the tank commands depend on the selected path,
            // so they are refreshed through RefreshSelection.
            if (SetProperty(ref _selectedTankPath, value))
            {
                RefreshSelection();
            }
        }
    }

    private string _gameSearchText = string.Empty;

    /// <summary>What is typed into the find-a-game box. No refresh chain of
    /// its own: the results below are derived from the tank on read, exactly
    /// like the selection is.</summary>
    public string GameSearchText
    {
        get => _gameSearchText;
        set
        {
            // A null value is stored as empty, so the whitespace checks in the search properties
            // never see null.
            if (SetProperty(ref _gameSearchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(GameSearchResults));
                OnPropertyChanged(nameof(HasGameSearchResults));
                OnPropertyChanged(nameof(HasNoGameSearchResults));
            }
        }
    }

    /// <summary>Up to twelve games whose name contains the search text,
    /// alphabetical, each with its size and where it is.</summary>
    public IReadOnlyList<GameChoice> GameSearchResults =>
        string.IsNullOrWhiteSpace(_gameSearchText)
            ? Array.Empty<GameChoice>()
            : Tank.Games
                .Where(game => game.Name.Contains(_gameSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(12)
                .Select(game => new GameChoice(
                    game.VirtualPath,
                    game.Name,
                    TankControl.Format(game.GB) + "  ·  "
                    + (game.Where == null ? "home (" + (Tank.Home?.Key ?? "?") + ")" : "stored on " + game.Where)))
                .ToList();

    /// <summary>
    /// Each read re-runs the whole search over the snapshot, so the two flags rebuild the result
    /// list.
    /// </summary>
    public bool HasGameSearchResults => GameSearchResults.Count > 0;

    /// <summary>
    /// True only when something is typed and nothing matches, so an empty box shows neither the
    /// results list nor the no-match text.
    /// </summary>
    public bool HasNoGameSearchResults => !string.IsNullOrWhiteSpace(_gameSearchText) && GameSearchResults.Count == 0;

    /// <summary>Picking a result selects its game; the search box is cleared
    /// once the pick has been handled.</summary>
    public GameChoice? GameSearchPick
    {
        // Always reads null, so the binding never holds a pick between searches.
        get => null;
        set
        {
            if (value is null)
            {
                return;
            }

            SelectedTankPath = value.VirtualPath;
            // The clear is posted rather than done inline, so the results list the pick came from
            // is not replaced while this setter is still running.
            _flushTimer.Dispatcher.BeginInvoke(new Action(() => GameSearchText = string.Empty));
        }
    }

    /// <summary>
    /// Looked up again on every read by normalized path. It becomes null when the selected path is
    /// no longer in the current tank.
    /// </summary>
    private TankGame? SelectedGame => _selectedTankPath is null
        ? null
        : Tank.Games.FirstOrDefault(game =>
            string.Equals(NormalizeKey(game.VirtualPath), NormalizeKey(_selectedTankPath), StringComparison.OrdinalIgnoreCase));

    public bool HasTankSelection => SelectedGame != null;

    public string TankSelectedName => SelectedGame?.Name ?? "Click a block, or find a game above";

    /// <summary>
    /// A compressed game shows its full size with the on-disk size in brackets.
    /// </summary>
    public string TankSelectedSize =>
        SelectedGame is not { } game
            ? string.Empty
            : game.IsCompressed
                ? $"{TankControl.Format(game.GB)}  ({TankControl.Format(game.OnDiskGB)} on disk, compressed)"
                : TankControl.Format(game.GB);

    public string TankSelectedWhere =>
        SelectedGame is not { } game
            ? string.Empty
            : game.Where == null
                ? "home (" + (Tank.Home?.Key ?? "?") + ")"
                : game.InPlace
                    ? $"{game.Where} (its own library)"
                    : $"stored on {game.Where}";

    /// <summary>
    /// Uses whole days, rounded down. A game played 36 hours ago shows "1 days ago".
    /// </summary>
    public string TankSelectedLastPlayed =>
        SelectedGame is not { } game
            ? string.Empty
            : game.LastPlayed.HasValue
                ? $"{(int)(DateTimeOffset.UtcNow - game.LastPlayed.Value).TotalDays} days ago"
                : "never";

    public string TankSelectedLauncher =>
        SelectedGame?.Launcher is { Length: > 0 } launcher
            ? launcher
            : "not recorded yet";

    /// <summary>
    /// Empty when nothing is selected or the selected game is not blocked.
    /// </summary>
    public string TankSelectedBlocked => SelectedGame?.Blocked ?? string.Empty;

    public bool HasTankSelectedBlocked => !string.IsNullOrEmpty(SelectedGame?.Blocked);

    public string TankSelectedTier =>
        SelectedGame is { } game
            ? game.IsHot ? "played recently" : "not played recently"
            : string.Empty;

    public bool TankSelectedIsHot => SelectedGame?.IsHot ?? false;

    /// <summary>
    /// Left alone wins over a pin, and a pin wins over letting the planner decide.
    /// </summary>
    public string TankSelectedRule =>
        SelectedGame is not { } game
            ? string.Empty
            : game.LeftAlone
                ? "left alone"
                : game.Pin is { } pin
                    ? $"pinned to {pin}"
                    : "ValdeRio decides";

    /// <summary>The pin picker's current choice; <see cref="NoPin"/> for none.</summary>
    public string SelectedPin
    {
        get => _selectedPin;
        set
        {
            // Only the pin command depends on this value, so only its CanExecute is raised.
            if (SetProperty(ref _selectedPin, value))
            {
                TankPinCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RelayCommand TankStoreCommand { get; }
    public RelayCommand TankBringHomeCommand { get; }
    public RelayCommand TankLeaveAloneCommand { get; }
    public RelayCommand TankUnpinCommand { get; }
    public RelayCommand TankPinCommand { get; }
    public RelayCommand OrganizeNowCommand { get; }

    public RelayCommand BringAllHomeCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    /// <summary>Asked with the number of stored games before everything is
    /// brought home; false leaves everything where it is.</summary>
    public Func<int, bool>? ConfirmBringAllHomeRequested { get; set; }

    private async Task OrganizeNowAsync()
    {
        // Runs through RunTankJobAsync, so it is refused while another tank job is running.
        await RunTankJobAsync("Organizing games", async token =>
        {
            var plan = await _planning.PlanAsync(token).ConfigureAwait(false);

            // Organize now is also how a person says yes to games ValdeRio
            // found waiting at home.
            if (plan.WaitingAtHome.Count > 0 && ConfirmOptimizeRequested is { } confirm)
            {
                var question = new NewInstallsDetectedEventArgs(plan.WaitingAtHome);
                // The job body runs off the UI thread after ConfigureAwait(false), so the dialog
                // is sent to the dispatcher and its answer is awaited.
                var answer = await _flushTimer.Dispatcher
                    .InvokeAsync(() => confirm(question))
                    .Task.ConfigureAwait(false);

                // On any yes, the plan is rebuilt with those home paths approved. Skip keeps the
                // first plan, which leaves them at home.
                if (answer != StoreDecision.Skip)
                {
                    if (answer == StoreDecision.Always)
                    {
                        RememberStoreWithoutAsking();
                    }

                    plan = await _planning.PlanAsync(
                        token,
                        plan.WaitingAtHome.Select(install => install.Path).ToList()).ConfigureAwait(false);
                }
            }

            if (plan.MovesNeeded == 0)
            {
                _status.SetStatus("Main", "Every game is already where it belongs.");
                return;
            }

            var result = await _planning.ApplyAsync(plan, true, token).ConfigureAwait(false);
            _status.SetStatus("Main", result.Describe());
        });
    }

    /// <summary>
    /// Counts stored games from the current snapshot. With none stored, it returns before asking
    /// anything.
    /// </summary>
    private async Task BringAllHomeAsync()
    {
        var stored = Tank.Games.Count(g => g.IsStored);
        if (stored == 0)
        {
            return;
        }

        // With no confirmation wired, everything is brought home without asking.
        if (ConfirmBringAllHomeRequested != null && !ConfirmBringAllHomeRequested(stored))
        {
            StatusMessage = "Nothing was changed.";
            return;
        }

        await RunTankJobAsync("Bringing everything home", async token =>
        {
            // A report that is not complete still ends the job normally. Its description goes to
            // the status line.
            var report = await _startupScan.RevertAllAsync(token).ConfigureAwait(false);
            _status.SetStatus("Main", report.IsComplete
                ? $"Everything is home. {report.Describe()}."
                : $"Finished with problems: {report.Describe()}.");
        }).ConfigureAwait(true);
    }

    /// <summary>Opens the selected game's folder in Explorer.</summary>
    private void OpenFolder()
    {
        // Does nothing when the selected path has no game in the current snapshot.
        if (SelectedGame is not { } game)
        {
            return;
        }

        try
        {
            // The folder may have been removed since the snapshot was built, so it is checked
            // before it is opened.
            if (!Directory.Exists(game.VirtualPath))
            {
                StatusMessage = $"{game.VirtualPath} no longer exists.";
                return;
            }

            // UseShellExecute makes the shell open the folder path with its default handler.
            Process.Start(new ProcessStartInfo { FileName = game.VirtualPath, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not open the folder: {exception.Message}";
        }
    }

    /// <summary>Remembers that games found at home are stored without asking.</summary>
    private void RememberStoreWithoutAsking()
    {
        // Runs on a worker thread. If the setting is already on, it returns without saving. The
        // reload makes Current reflect the file, and the rule resolver is invalidated so it reads
        // the new setting.
        _ = Task.Run(async () =>
        {
            try
            {
                var next = _configService.Current.Clone();
                if (next.ConvertExisting)
                {
                    return;
                }
                next.ConvertExisting = true;
                await _configService.SaveAsync(next).ConfigureAwait(false);
                await _configService.LoadAsync().ConfigureAwait(false);
                _rules.Invalidate();
                _logger.Info("Main", "Games found at home are stored without asking from now on (Settings, Advanced, to change).");
            }
            catch (Exception exception)
            {
                _logger.Warning("Main", $"Could not remember the store-without-asking choice: {exception.Message}");
            }
        });
    }

    /// <summary>Remembers that the tour was seen.</summary>
    public void MarkWalkthroughSeen()
    {
        // Uses the same clone, save and reload pattern as the setting above. An already-set flag
        // skips the save.
        _ = Task.Run(async () =>
        {
            try
            {
                var next = _configService.Current.Clone();
                if (next.WalkthroughSeen)
                {
                    return;
                }
                next.WalkthroughSeen = true;
                await _configService.SaveAsync(next).ConfigureAwait(false);
                await _configService.LoadAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Warning("Main", $"Could not remember that the tour was seen: {exception.Message}");
            }
        });
    }

    // -------------------------------------------------------------------
    // Cleanup
    // -------------------------------------------------------------------

    public RelayCommand CleanUpLeftoversCommand { get; }

    /// <summary>Asked before anything is deleted: the window wires this to a
    /// dialog, and a ViewModel asked without one declines.</summary>
    public Func<string, bool>? ConfirmCleanupRequested { get; set; }

    /// <summary>True when a folder on a storage drive ended up with a
    /// copy of a game nothing stores there any more. It happens when the
    /// move that was supposed to delete the old copy is interrupted.</summary>
    public bool HasLeftovers => _orphans.Any(orphan => !orphan.IsEmpty);

    /// <summary>
    /// Folders marked IsEmpty are ignored. For example, two non-empty folders on E: give their
    /// summed size "in 2 folder(s) on E:".
    /// </summary>
    public string LeftoversCaption
    {
        get
        {
            var found = _orphans.Where(orphan => !orphan.IsEmpty).ToList();
            if (found.Count == 0)
            {
                return string.Empty;
            }

            var places = string.Join(", ", found.Select(orphan => orphan.DriveKey).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(key => key));
            return $"{SizeDistribution.Humanize(found.Sum(orphan => orphan.Bytes))} in {found.Count} folder(s) on {places} belong to no stored game: copies left by an earlier version or a move that did not finish. Removing them gives that space back.";
        }
    }

    /// <summary>
    /// Finding orphans walks every storage drive, so it runs in the
    /// background rather than blocking the window, and only every 30
    /// seconds (or straight away when forced).
    /// </summary>
    private void RefreshOrphansLater(bool force = false)
    {
        // Skips the scan while one is already running or any operation is busy. Unless forced, it
        // also skips when the last check is under 30 seconds old.
        if (_orphanScanRunning || _operations.IsBusy || (!force && DateTime.UtcNow - _orphansCheckedUtc < TimeSpan.FromSeconds(30)))
        {
            return;
        }

        // Set on the UI thread before the task starts, so a second call made meanwhile returns at
        // the check above.
        _orphanScanRunning = true;
        _ = Task.Run(async () =>
        {
            try
            {
                IReadOnlyList<OrphanFolder> found;
                try
                {
                    found = await _startupScan.FindOrphansAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.Warning("Main", $"Could not look for leftovers: {exception.Message}");
                    // Returning here still runs the outer finally, so a failed scan frees the next
                    // one. _orphans keeps its previous value.
                    return;
                }

                // The results are applied on the UI thread, because bindings and the tank read
                // _orphans there.
                Invoke(() =>
                {
                    _orphans = found;
                    _orphansCheckedUtc = DateTime.UtcNow;
                    OnPropertyChanged(nameof(HasLeftovers));
                    OnPropertyChanged(nameof(LeftoversCaption));
                    CleanUpLeftoversCommand.RaiseCanExecuteChanged();

                    // Redraw last: the tank is built with the leftovers too.
                    RefreshTank();
                });
            }
            finally
            {
                _orphanScanRunning = false;
            }
        });
    }

    private async Task CleanUpLeftoversAsync()
    {
        // With no confirmation wired, the cleanup goes ahead. The caption is passed as the
        // question's text.
        if (ConfirmCleanupRequested != null && !ConfirmCleanupRequested(LeftoversCaption))
        {
            return;
        }

        await RunTankJobAsync("Cleaning up leftovers", async token =>
        {
            // PurgeOrphansAsync is called with false as its first argument. Its report becomes the
            // status line.
            var report = await _startupScan.PurgeOrphansAsync(false, token).ConfigureAwait(false);
            _status.SetStatus("Main", report.Describe());
        }).ConfigureAwait(true);

        // Purging changes what is on disk, so the next look has to re-check
        // rather than wait out the rest of its 30 second refresh.
        RefreshOrphansLater(force: true);
    }

    public string HomeCaption
    {
        get => _homeCaption;
        private set => SetProperty(ref _homeCaption, value);
    }

    /// <summary>Games on a drive that is not connected right now.</summary>
    public string TankFootnote =>
        Tank.Elsewhere != 0
            ? $"{Tank.Elsewhere} game(s) sit on a drive that is not connected right now."
            : string.Empty;

    /// <summary>Builds the tank from the manifest (what the engine moved) overlaid with
    /// what is physically there now, and publishes the result.</summary>
    public void RefreshTank()
    {
        // Everything is inside one try. A failure is logged and the previous snapshot stays on
        // screen.
        try
        {
            var config = _configService.Current;

            // Before setup the preview stands in for the tank; nothing in it
            // moves a game.
            // The preview is used only before setup and only if it was built; otherwise the live
            // tank is drawn, even if it is empty.
            if (!config.SetupCompleted && _preview is { } preview)
            {
                // The preview has no leftovers, so null is passed for them, and no move is shown.
                Tank = TankSnapshotBuilder.Build(
                    preview.Config,
                    preview.Manifest,
                    preview.Capacity,
                    key => _profiler.Classify(key),
                    null);
                TankMove = null;
                // The library count picks the word, for example 1 gives "library" and 3 gives
                // "libraries".
                HomeCaption = $"A preview: {preview.GameCount} games in {preview.LibraryCount} Steam librar{(preview.LibraryCount == 1 ? "y" : "ies")}, laid out the way Setup would. Nothing has moved.";
            }
            else
            {
            // The live tank overlays the manifest with current capacity and the latest orphan
            // scan.
            var capacity = _space.GetCapacity();
            Tank = TankSnapshotBuilder.Build(
                config,
                _manifest.Current,
                capacity,
                key => _profiler.Classify(key),
                _orphans);
            TankMove = _status.CurrentMove;

            HomeCaption = capacity.Home == null
                ? "Run Setup to pick your home library and the drives to include."
                : capacity.DescribeHome();
            }

            // Blocked games are read from the new snapshot. The pin choices are rebuilt before
            // RefreshSelection, because it checks the recorded pin against them.
            RefreshBlockedGames();
            OnPropertyChanged(nameof(IsSetUp));
            OnPropertyChanged(nameof(EngineStateDetail));
            LaunchCommand.RaiseCanExecuteChanged();

            // NoPin always comes first, followed by one entry for each head in the snapshot.
            TankPinChoices.Clear();
            TankPinChoices.Add(NoPin);
            foreach (var head in Tank.Heads)
            {
                TankPinChoices.Add(head.Key);
            }

            OnPropertyChanged(nameof(TankFootnote));
            RefreshSelection();
        }
        catch (Exception exception)
        {
            _logger.Warning("Main", $"Could not draw the tank: {exception.Message}");
        }
    }

    /// <summary>
    /// A recorded pin that is not among the current choices shows as NoPin.
    /// </summary>
    private void RefreshSelection()
    {
        var selected = SelectedGame;
        var recorded = selected?.Pin;
        SelectedPin = recorded is not null && TankPinChoices.Contains(recorded) ? recorded : NoPin;

        OnPropertyChanged(nameof(HasTankSelection));
        OnPropertyChanged(nameof(TankSelectedName));
        OnPropertyChanged(nameof(TankSelectedSize));
        OnPropertyChanged(nameof(TankSelectedWhere));
        OnPropertyChanged(nameof(TankSelectedLastPlayed));
        OnPropertyChanged(nameof(TankSelectedLauncher));
        OnPropertyChanged(nameof(TankSelectedBlocked));
        OnPropertyChanged(nameof(HasTankSelectedBlocked));
        OnPropertyChanged(nameof(TankSelectedTier));
        OnPropertyChanged(nameof(TankSelectedIsHot));
        OnPropertyChanged(nameof(TankSelectedRule));
        RaiseTankCommands();
    }

    /// <summary>Re-evaluates every tank command's CanExecute together.</summary>
    private void RaiseTankCommands()
    {
        // Every one of these commands reads _tankBusy or the selection, so they are raised
        // together after either changes.
        TankStoreCommand.RaiseCanExecuteChanged();
        TankBringHomeCommand.RaiseCanExecuteChanged();
        TankLeaveAloneCommand.RaiseCanExecuteChanged();
        TankUnpinCommand.RaiseCanExecuteChanged();
        TankPinCommand.RaiseCanExecuteChanged();
        OrganizeNowCommand.RaiseCanExecuteChanged();
        BringAllHomeCommand.RaiseCanExecuteChanged();
        OpenFolderCommand.RaiseCanExecuteChanged();
        CleanUpLeftoversCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Whether an action is allowed for the selected game: never
    /// while a tank job is running.</summary>
    private bool CanActOn(Func<TankGame, bool> rule)
    {
        // Any tank job running disables every per-game action, whatever the game's state.
        if (_tankBusy)
        {
            return false;
        }

        var game = SelectedGame;
        return game != null && rule(game);
    }

    /// <summary>
    /// Before setup the tank is only a preview, so actions stop here with a message. Pin with NoPin
    /// selected becomes an unpin.
    /// </summary>
    private Task RunTankActionAsync(TankAction action)
    {
        if (!IsSetUp)
        {
            StatusMessage = "Run Setup first; this is a preview.";
            return Task.CompletedTask;
        }

        var game = SelectedGame;
        if (game == null)
        {
            return Task.CompletedTask;
        }

        return action switch
        {
            TankAction.Store => StoreAsync(game),
            TankAction.BringHome => BringHomeAsync(game),
            TankAction.LeaveAlone => LeaveAloneAsync(game),
            TankAction.Unpin => PinAsync(game, null),
            _ => PinAsync(game, string.Equals(SelectedPin, NoPin, StringComparison.Ordinal) ? null : SelectedPin)
        };
    }

    /// <summary>A block dropped on a drive is pinned there; dropped without
    /// a drive, it is brought home.</summary>
    public Task DropAsync(TankGame game, string? targetDriveKey)
    {
        // Has the same preview guard as RunTankActionAsync, since drops do not go through the
        // commands.
        if (!IsSetUp)
        {
            StatusMessage = "Run Setup first; this is a preview.";
            return Task.CompletedTask;
        }

        return targetDriveKey != null
            ? PinAsync(game, targetDriveKey)
            : BringHomeAsync(game);
    }

    /// <summary>
    /// A left-alone game is marked managed first, so the placement is not skipped for it.
    /// </summary>
    private async Task StoreAsync(TankGame game)
    {
        await RunTankJobAsync($"Storing {game.Name}", async token =>
        {
            if (game.LeftAlone)
            {
                await _manifest.UpdateAsync(game.VirtualPath, entry => entry.Managed = true, token)
                    .ConfigureAwait(false);
            }

            await _planning.PlaceGameAsync(game.VirtualPath, null, token, false).ConfigureAwait(false);
        });
    }

    private async Task BringHomeAsync(TankGame game)
    {
        await RunTankJobAsync($"Bringing {game.Name} home", async token =>
        {
            // Marked unmanaged only after the revert succeeded, so a failed revert leaves the game
            // managed.
            if (await _startupScan.RevertGameAsync(game.VirtualPath, token, true).ConfigureAwait(false))
            {
                await _manifest.UpdateAsync(game.VirtualPath, entry => entry.Managed = false, token)
                    .ConfigureAwait(false);
                _status.SetStatus("Main", $"{game.Name} is home and will stay there until you store it again.");
            }
        });
    }

    private async Task LeaveAloneAsync(TankGame game)
    {
        await RunTankJobAsync($"Leaving {game.Name} alone", async token =>
        {
            // Only the manifest changes here and nothing moves.
            await _manifest.UpdateAsync(game.VirtualPath, entry => entry.Managed = false, token)
                .ConfigureAwait(false);
            _status.SetStatus("Main", $"{game.Name} is left where it is from now on.");
        });
    }

    private async Task PinAsync(TankGame game, string? driveKey)
    {
        await RunTankJobAsync(
            driveKey == null ? $"Unpinning {game.Name}" : $"Moving {game.Name} to {driveKey}",
            async token =>
            {
                // Saves the override under the game's name with a normalized drive key. The rules
                // are invalidated before placement so the planner sees the new pin. Unpinning
                // saves a null override and moves nothing.
                var key = driveKey == null ? null : DriveRules.NormalizeDriveKey(driveKey);
                var gameOverride = key == null ? null : new GameOverride { PreferredDrive = key };
                await _configService.SaveGameOverrideAsync(game.Name, gameOverride, token).ConfigureAwait(false);
                _rules.Invalidate();

                if (key == null)
                {
                    _status.SetStatus("Main", $"{game.Name} is no longer pinned; the next organize decides where it goes.");
                    return;
                }

                // Pinning also marks the game as managed before placing it on the chosen drive.
                await _manifest.UpdateAsync(game.VirtualPath, entry => entry.Managed = true, token)
                    .ConfigureAwait(false);
                await _planning.PlaceGameAsync(game.VirtualPath, key, token, false).ConfigureAwait(false);
            });
    }

    private async Task RunTankJobAsync(string name, Func<CancellationToken, Task> job)
    {
        // A second tank job started while one runs is dropped, not queued. Operations started
        // through QueueOrganize are queued by the coordinator instead.
        if (_tankBusy)
        {
            return;
        }

        _tankBusy = true;
        _compactor.NoteUserActivity();
        // The commands are disabled before the first await, so the button cannot be pressed twice.
        RaiseTankCommands();

        if (_operations.IsBusy)
        {
            AppendLine($"{name} is queued behind '{_operations.CurrentOperation}' and will start once that finishes.");
        }

        try
        {
            // The tracker marks this name as user-facing for as long as it runs. The using block
            // ends the tracking even if the job throws.
            using (_tracker.Track(name))
            {
                // ConfigureAwait(true) keeps the catch blocks and finally on the UI thread, where
                // they set bindable properties.
                await _operations.RunAsync(name, job).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from the job or the coordinator alike. Other failures are
            // logged with the exception and summarized on the status line.
            StatusMessage = $"{name} was stopped; nothing was left half-done.";
        }
        catch (Exception exception)
        {
            _logger.Error("Main", $"{name} failed.", exception);
            StatusMessage = $"{name} failed: {exception.Message}";
        }
        finally
        {
            // Cleared before the redraw, so RefreshSelection re-enables the tank commands.
            _tankBusy = false;

            // The engine only announces a state change when IsRunning
            // actually changes, so the tank has to be asked directly
            // afterwards.
            RefreshTank();
            // Forced, so the 30 second wait does not apply. It still skips the scan if the
            // coordinator is busy with another operation.
            RefreshOrphansLater(force: true);
        }
    }

    private void OnManifestChanged(object? sender, EventArgs e)
    {
        Invoke(RefreshTank);
    }

    private void OnMoveChanged(object? sender, MoveProgress? move)
    {
        Invoke(() => TankMove = move);
    }

    // A path as the engine would have written it: full, no trailing separator.
    private static string NormalizeKey(string path)
    {
        // GetFullPath throws for a malformed path, and the raw string is returned then. For
        // example, C:\Games\Foo\ becomes C:\Games\Foo.
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return path;
        }
    }

    public string BackgroundActivity
    {
        get => _backgroundActivity;
        private set => SetProperty(ref _backgroundActivity, value);
    }

    /// <summary>Called on a timer: what the coordinator and the compactor
    /// have been doing.</summary>
    public void RefreshBackgroundActivity()
    {
        // Keeps the leftover cleanup offer fresh too: an operation that
        // finishes while this window is open can leave copies behind.
        if (!_tankBusy && !_operations.IsBusy)
        {
            // Redraws and re-checks leftovers only when no tank job or operation is running.
            RefreshTank();
            RefreshOrphansLater();
        }

        var run = _compactor.LastRun;
        // The time is LastRunUtc shown in local hours and minutes. A skipped pass shows its reason
        // instead of the counts.
        var lastRun = run is null
            ? "no pass yet"
            : $"{run.Reason} pass at {_compactor.LastRunUtc?.LocalDateTime:HH:mm}: "
              + (run.Skipped
                  ? $"skipped ({run.SkipReason})"
                  : $"{run.Placed} stored, {run.Repacked} moved");

        // When idle with no compactor pass yet, this reads "Coordinator: idle   |   Compactor: no
        // pass yet".
        BackgroundActivity = "Coordinator: " + (_operations.IsBusy ? _operations.CurrentOperation : "idle") + "   |   Compactor: " + lastRun;
    }

    public RelayCommand StopOperationCommand { get; }

    /// <summary>True while a background operation can be stopped from the UI.</summary>
    public bool HasRunningOperation => _operations.IsBusy;

    /// <summary>
    /// With no current operation, the caption reads "Stop " followed by nothing.
    /// </summary>
    public string StopOperationCaption =>
        _operations.IsCancelling
            ? "Stopping..."
            : $"Stop {_operations.CurrentOperation}";

    private void OnOperationStateChanged(object? sender, OperationStateChangedEventArgs args)
    {
        Invoke(() =>
        {
            OnPropertyChanged(nameof(HasRunningOperation));
            OnPropertyChanged(nameof(StopOperationCaption));
            OnPropertyChanged(nameof(ActivityHeadline));
            OnPropertyChanged(nameof(EngineStateDetail));
            StopOperationCommand.RaiseCanExecuteChanged();

            // When the coordinator goes idle, the tank is redrawn to show what the finished
            // operation changed.
            if (!args.IsBusy)
            {
                RefreshTank();
            }
        });
    }

    public string ActivityHeadline
    {
        get
        {
            // Checks in this order: move caption, then "not running" when idle with the engine
            // stopped, then the progress title, then the operation name.
            if (MoveCaption is { } move)
            {
                return move;
            }
            var operation = _operations.CurrentOperation;
            if (operation is null)
            {
                if (!IsRunning)
                {
                    return "ValdeRio is not running";
                }
                return string.IsNullOrEmpty(ProgressTitle) ? string.Empty : ProgressTitle;
            }

            return string.IsNullOrEmpty(ProgressTitle) ? operation : ProgressTitle;
        }
    }

    /// <summary>One line about what has moved this session.</summary>
    public string ActivitySummary => _work.HasActivity
        ? $"This session: {_work.FilesMoved} stored ({SizeDistribution.Humanize(_work.BytesMoved)}), {_work.FilesRestored} brought home ({SizeDistribution.Humanize(_work.BytesRestored)})."
        : "Nothing has moved this session.";

    private void OnWorkChanged(object? sender, WorkSummary summary)
    {
        Invoke(() =>
        {
            // Totals for the session replace the previous ones. The tank is redrawn, because moved
            // work changes where games are.
            _work = summary;
            OnPropertyChanged(nameof(ActivitySummary));
            RefreshTank();
        });
    }

    private void FlushPendingLines()
    {
        // Returns early on an empty queue, so most timer ticks cost nothing.
        if (_pendingLines.IsEmpty)
        {
            return;
        }

        var appended = false;
        // Drains the whole queue, then trims once and raises a single change notification for the
        // batch.
        while (_pendingLines.TryDequeue(out var line))
        {
            _statusBuffer.AppendLine(line);
            appended = true;
        }

        if (!appended)
        {
            return;
        }

        TrimIfTooLong();
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Used only on the UI thread, for the app's own messages. Log entries go through the queue
    /// instead.
    /// </summary>
    private void AppendLine(string text)
    {
        _statusBuffer.AppendLine(text);
        TrimIfTooLong();
        OnPropertyChanged(nameof(StatusText));
    }

    private void TrimIfTooLong()
    {
        if (_statusBuffer.Length <= MaxStatusCharacters)
        {
            return;
        }

        // For example, at 250,100 characters the first 100,100 are removed, leaving 150,000. The
        // first kept line may start part-way through.
        _statusBuffer.Remove(0, _statusBuffer.Length - TrimToCharacters);
    }

    public void Dispose()
    {
        // Safe to call more than once, because later calls return here.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // The timer is stopped first, so no flush runs after the handlers are detached.
        _flushTimer.Stop();

        _logger.EntryLogged -= OnEntryLogged;
        _controller.StateChanged -= OnEngineStateChanged;
        _controller.ConfigurationReloaded -= OnConfigurationReloaded;
        _status.StatusChanged -= OnStatusChanged;
        _status.ProgressChanged -= OnProgressChanged;
        _status.ErrorReported -= OnErrorReported;
        _status.WorkChanged -= OnWorkChanged;
        _status.MoveChanged -= OnMoveChanged;
        _manifest.ManifestChanged -= OnManifestChanged;
        _planning.DecompressionFailed -= OnDecompressionFailed;
        _startupScan.NewInstallsDetected -= OnNewInstallsDetected;
        _startupScan.OtherLibraryInstallsDetected -= OnOtherLibraryInstallsDetected;
        _operations.StateChanged -= OnOperationStateChanged;
    }

    /// <summary>One entry in the find-a-game results.</summary>
    public sealed record GameChoice(string VirtualPath, string Name, string Detail);

    /// <summary>
    /// Chosen by the tank commands and mapped to a job in RunTankActionAsync. Any value not matched
    /// there is treated as Pin.
    /// </summary>
    private enum TankAction
    {
        Store,
        BringHome,
        LeaveAlone,
        Unpin,
        Pin
    }
}
