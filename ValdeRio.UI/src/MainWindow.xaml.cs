using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;
using ValdeRio.Engine.Models;
using ValdeRio.UI.Services;
using ValdeRio.UI.ViewModels;
using ValdeRio.UI.Views;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;

namespace ValdeRio.UI;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _startedInTray;

    private readonly ITrayIconService _trayIcon;
    private readonly IWindowFactory _windowFactory;
    private readonly IConfigService _configService;
    private readonly IOperationCoordinator _operations;

    // Set when closing the window should really exit the process rather than hide it to the
    // tray.
    private bool _exitRequested;

    // The balloon tip accompanies the first hide to the tray only - not every hide after that.
    private bool _minimizeBalloonShown;

    private ActivityLogWindow? _activityLog;

    // Setup waits until the guided tour has finished.
    private bool _setupAfterTour;
    private int _walkthroughAttempts;

    // Set by ExitFromSignal: a busy engine is stopped without asking.
    private bool _exitSilently;

    public MainWindow(
        MainViewModel viewModel,
        ITrayIconService trayIcon,
        IWindowFactory windowFactory,
        IConfigService configService,
        IOperationCoordinator operations,
        DockViewModel dock)
    {
        InitializeComponent();
        DockCard.DataContext = dock;
        WindowTheme.Apply(this);
        WindowTheme.SetTitleContent(this, FindResource("TitleExtras"));

        // A saved size larger than the usable screen would push the controls out of reach.
        FitToWorkArea();

        DispatcherTimer activityTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        activityTimer.Tick += (_, _) => (DataContext as MainViewModel)?.RefreshBackgroundActivity();
        activityTimer.Start();

        _viewModel = viewModel;
        _trayIcon = trayIcon;
        _windowFactory = windowFactory;
        _configService = configService;
        _operations = operations;
        DataContext = _viewModel;

        _viewModel.ConfirmOptimizeRequested = ConfirmOptimize;
        _viewModel.ConfirmOtherLibraryRequested = ConfirmOtherLibrary;
        _viewModel.ConfirmBringAllHomeRequested = ConfirmBringAllHome;
        _viewModel.ConfirmMoveWithAdminRequested = ConfirmMoveWithAdmin;
        _viewModel.ConfirmDecompressRequested = ConfirmDecompress;
        _viewModel.ConfirmCleanupRequested = caption => HydraDialog.Confirm(
            this,
            "Clean up leftovers",
            caption,
            "Delete these folders? They belong to no stored game: copies left by an earlier version, or a move that did not finish. Games that are stored, and every game at home, are untouched.",
            "Delete them",
            "Keep them");

        Tank.BlockDropped += (_, args) => _ = _viewModel.DropAsync(args.Game, args.TargetDriveKey);

        _trayIcon.RestoreRequested += OnTrayRestoreRequested;
        _trayIcon.ExitRequested += OnTrayExitRequested;
        _trayIcon.Show(TrayTooltip(), null);
        UpdateTray();

        StateChanged += OnWindowStateChanged;
        Closing += OnWindowClosing;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Walkthrough.Finished += (_, _) =>
        {
            _viewModel.MarkWalkthroughSeen();
            _viewModel.HoldQuestions = false;
            if (_setupAfterTour)
            {
                _setupAfterTour = false;
                Dispatcher.BeginInvoke(new Action(RunOnboarding), DispatcherPriority.ApplicationIdle);
            }
        };
        Tank.Relaid += (_, _) => Walkthrough.Refresh();
        SizeChanged += (_, _) => Walkthrough.Refresh();
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(BeginFirstRun), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Fits the window within the usable display area with a visible margin.</summary>
    private void FitToWorkArea()
    {
        Rect work = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(Width, work.Width - 40));
        Height = Math.Max(MinHeight, Math.Min(Height, work.Height - 40));
    }

    /// <summary>Begins the window hidden in the tray.</summary>
    public void StartInTray()
    {
        _startedInTray = true;
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        UpdateTray();
    }

    /// <summary>Brings the window back to the front and into the taskbar.</summary>
    public void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>
    /// Hides the window to the tray, keeping the engine running.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        if (_minimizeBalloonShown)
        {
            return;
        }
        _minimizeBalloonShown = true;
        _trayIcon.Show(
            TrayTooltip(),
            "ValdeRio keeps sorting from here. Double-click to open it; Exit is in the right-click menu.");
    }

    /// <summary>Whether the user has completed Setup. An unreadable config counts as not.</summary>
    private bool SetupCompleted()
    {
        try
        {
            return _configService.Current.SetupCompleted;
        }
        catch (InvalidOperationException)
        {
            // Config could not be read. Treat as not set up.
            return false;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsRunning) or nameof(MainViewModel.HasRunningOperation) or nameof(MainViewModel.ActivityHeadline):
                UpdateTray();
                break;
            case nameof(MainViewModel.MoveCaption):
                UpdateTray();
                UpdateTaskbarProgress();
                break;
            case nameof(MainViewModel.HasError):
                if (_viewModel.HasError && !IsVisible)
                {
                    _trayIcon.Show(TrayTooltip(), $"ValdeRio needs your attention: {_viewModel.ErrorMessage}");
                }
                break;
        }
    }

    /// <summary>
    /// Reflects the engine's state in the tray icon and its tooltip.
    /// </summary>
    private void UpdateTray()
    {
        TrayState state = !_viewModel.IsRunning
            ? TrayState.Idle
            : _viewModel.HasRunningOperation || _viewModel.MoveCaption != null
                ? TrayState.Busy
                : TrayState.Active;
        _trayIcon.SetState(state, TrayTooltip());
    }

    /// <summary>
    /// Mirrors the current move's percentage on the taskbar button.
    /// </summary>
    private void UpdateTaskbarProgress()
    {
        TaskbarItemInfo ??= new System.Windows.Shell.TaskbarItemInfo();
        MoveProgress? move = _viewModel.TankMove;
        if (move is null)
        {
            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            TaskbarItemInfo.ProgressValue = 0;
            TaskbarItemInfo.Description = string.Empty;
            return;
        }
        TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
        TaskbarItemInfo.ProgressValue = Math.Clamp(move.Percent / 100.0, 0.0, 1.0);
        TaskbarItemInfo.Description = _viewModel.MoveCaption ?? string.Empty;
    }

    private string TrayTooltip()
    {
        if (!_viewModel.IsRunning)
        {
            return "ValdeRio - not running. Open it and press Start ValdeRio.";
        }
        string? move = _viewModel.MoveCaption;
        if (move is not null)
        {
            return $"ValdeRio - {move}";
        }
        if (_viewModel.HasRunningOperation)
        {
            return $"ValdeRio - {_viewModel.ActivityHeadline}";
        }
        return "ValdeRio - on. Games are sorted as they download.";
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            SettingsWindow settings = _windowFactory.CreateSettings();
            settings.Owner = this;
            settings.ShowDialog();
            _viewModel.RefreshTierBadge();
            if (settings.ReplayWalkthrough)
            {
                StartWalkthrough(TimeSpan.FromMilliseconds(200));
            }
            if (settings.RequestPlatformChange)
            {
                // The picker opens once the window is idle.
                Dispatcher.BeginInvoke(
                    new Action(ShowPlatformSelection),
                    DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.ToString(),
                "ValdeRio could not open Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnSetupClicked(object sender, RoutedEventArgs e)
    {
        RunOnboarding();
    }

    private bool PlatformChosen()
    {
        try
        {
            return _configService.Current.EnabledPlatforms.Length > 0;
        }
        catch (InvalidOperationException)
        {
            return true; // unreadable config: never pop the picker over an error state
        }
    }

    /// <summary>
    /// Opens the platform picker.
    /// </summary>
    private void ShowPlatformSelection()
    {
        try
        {
            PlatformSelectionWindow window = _windowFactory.CreatePlatformSelection();
            if (IsVisible)
            {
                window.Owner = this;
            }
            window.ShowDialog();
            _viewModel.RefreshTierBadge();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.ToString(),
                "ValdeRio could not open the platform picker",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs the first-run sequence: the platform picker if no platform has been chosen,
    /// then the guided tour and Setup, or the release notes on an established install.
    /// </summary>
    public void BeginFirstRun()
    {
        // The platform picker comes first of all.
        if (!PlatformChosen())
        {
            if (!IsVisible)
            {
                ShowFromTray();
            }
            ShowPlatformSelection();
            if (!PlatformChosen())
            {
                return; // still undecided
            }
        }

        if (!SetupCompleted())
        {
            if (!WalkthroughSeen())
            {
                // Setup follows once the tour has finished.
                _setupAfterTour = true;
                StartWalkthrough(TimeSpan.FromMilliseconds(600));
                return;
            }
            RunOnboarding();
            return;
        }
        if (!WalkthroughSeen())
        {
            StartWalkthrough(TimeSpan.FromMilliseconds(400));
            return;
        }
        ShowWhatsNew();
    }

    /// <summary>
    /// Shows the release notes for versions this account has not seen yet. A config with no
    /// version recorded sees the current release's notes only once Setup has been completed.
    /// </summary>
    private void ShowWhatsNew()
    {
        try
        {
            Version? current = WhatsNew.CurrentVersion;
            if (current is null)
            {
                return;
            }
            Version? seen = Version.TryParse(_configService.Current.LastSeenVersion, out Version? parsed) ? parsed : null;
            IReadOnlyList<ReleaseNotes> unseen = seen is null
                ? (SetupCompleted() ? WhatsNew.ForVersion(current) : Array.Empty<ReleaseNotes>())
                : WhatsNew.Unseen(seen, current);
            if (seen is null || unseen.Count > 0)
            {
                _viewModel.RememberVersionSeenAsync(current.ToString(3));
            }
            if (unseen.Count == 0)
            {
                return;
            }
            new WhatsNewWindow(unseen) { Owner = this }.ShowDialog();
        }
        catch (Exception)
        {
            // Cosmetic - never worth a dialog of its own.
        }
    }

    private void RunOnboarding()
    {
        try
        {
            OnboardingWizardWindow wizard = _windowFactory.CreateOnboarding();
            wizard.Owner = this;
            wizard.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.ToString(),
                "ValdeRio could not open Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks what to do about games found on the home drive.
    /// </summary>
    private StoreDecision ConfirmOptimize(NewInstallsDetectedEventArgs args)
    {
        // Biggest first.
        List<DetectedInstall> installs = args.Installs.OrderByDescending(i => i.SizeBytes).ToList();
        string size = SizeDistribution.Humanize(installs.Sum(i => i.SizeBytes));
        string headline = installs.Count == 1
            ? $"{installs[0].Name} is sitting on your home drive."
            : $"{installs.Count} games are sitting on your home drive.";
        return HydraDialog.Ask(
            this,
            "Games at home",
            headline,
            "Storing a game moves it whole to one of your included drives and leaves a junction where its launcher looks for it, " +
                "so the launcher and the game never notice. Your home drive stays clear for the next download, " +
                "and any game can be brought home again from the main window.",
            installs.Select(i => i.Describe()).ToList(),
            $"{size} in total. Nothing moves until you choose.",
            new DialogChoice("Store them", StoreDecision.Store, true, "Move these games to your included drives now."),
            new DialogChoice("Always store",
                StoreDecision.Always,
                false,
                "Store them now, and store games found at home from now on without asking. Change it under Settings, Advanced."),
            new DialogChoice("Not now", StoreDecision.Skip, false,
                "Leave them where they are. You will be asked again next time.")) as StoreDecision?
            ?? default;
    }

    /// <summary>Asks about games the engine found in other libraries.</summary>
    private OtherLibraryDecision ConfirmOtherLibrary(OtherLibraryInstallsDetectedEventArgs args)
    {
        try
        {
            OtherLibraryDialog dialog = new(args);
            if (IsVisible)
            {
                dialog.Owner = this;
            }
            dialog.ShowDialog();
            return dialog.Decision;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.ToString(),
                "ValdeRio could not ask about your other libraries",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return OtherLibraryDecision.Ignore;
        }
    }

    /// <summary>
    /// Asks what to do about a played game that could not be decompressed.
    /// </summary>
    private DecompressDecision ConfirmDecompress(DecompressionFailedEventArgs args)
    {
        return HydraDialog.Ask(
            this,
            "Could not decompress",
            $"{args.Name} was played again, but it could not be decompressed on {args.DriveKey}.",
            $"{char.ToUpperInvariant(args.Problem[0])}{args.Problem[1..]}. The game still runs while compressed, only with slower loads. What would you like to do?",
            null,
            null,
            new DialogChoice("Try again", DecompressDecision.RetryWithMore, true, "Decompress it now, where it is."),
            new DialogChoice("Move it to a faster drive", DecompressDecision.Move, false,
                "Copy it, plain, to the fastest included drive with room."),
            new DialogChoice("Leave it compressed", DecompressDecision.KeepCompressed, false,
                "Keep it as it is. You will not be asked again for this game."),
            new DialogChoice("Later", DecompressDecision.Skip, false,
                "Ask again another time.")) as DecompressDecision?
            ?? DecompressDecision.Skip;
    }

    /// <summary>
    /// Asks whether Windows may move the game with administrator rights, naming the folders
    /// that refuse a link and the programs that keep their folders open.
    /// </summary>
    private bool ConfirmMoveWithAdmin(IReadOnlyList<string> folders,
        IReadOnlyList<FolderHold> holds)
    {
        System.Text.StringBuilder detail = new();
        if (folders.Count > 0)
        {
            detail.Append("Windows will not let ValdeRio put a link inside these folders:\n\n")
                .Append(string.Join(Environment.NewLine, folders)).Append("\n\n");
        }
        foreach (FolderHold hold in holds)
        {
            detail.Append(char.ToUpperInvariant(hold.Description[0]))
                .Append(hold.Description[1..]).Append(" keeps its games' folders open, so ")
                .Append("ValdeRio pauses it for a moment and starts it again right away.\n\n");
        }
        detail.Append("ValdeRio copies the game across itself, then asks Windows for administrator rights for the last steps - ")
            .Append("renaming the original aside, putting the link in its place, and removing the original once the copy is checked. ")
            .Append("It changes no permissions, so nothing is left different once the game has moved.");
        return HydraDialog.Confirm(
            this,
            "Move as administrator",
            folders.Count > 1
                ? $"Let Windows move the games in these {folders.Count} folders for you, just this once?"
                : "Let Windows move this game for you, just this once?",
            detail.ToString(),
            "Continue",
            "Cancel",
            "Windows will show its own prompt. Canceling it leaves the game exactly where it is.");
    }

    private bool ConfirmBringAllHome(int gameCount)
    {
        return HydraDialog.Confirm(this,
            "Bring everything home",
            gameCount == 1
                ? "Bring the one stored game back onto its own drive?"
                : $"Bring all {gameCount} stored games back onto their own drives?",
            "Every junction is replaced by the game it points at. Do this before uninstalling ValdeRio. The home drive needs enough free space to take everything back.",
            "Bring them home",
            "Cancel");
    }

    /// <summary>
    /// Opens the activity log window, or focuses it if it is already open.
    ///
    /// <para>A non-modal window owned by this one - the log should stay available while the
    /// user is working in the main window, not blocking it.</para>
    /// </summary>
    private void OnActivityLogClicked(object sender, RoutedEventArgs e)
    {
        if (_activityLog is { IsLoaded: true })
        {
            _activityLog.Activate();
            return;
        }

        _activityLog = new ActivityLogWindow(_viewModel) { Owner = this };
        _activityLog.Closed += (_, _) => _activityLog = null;
        _activityLog.Show();
    }

    /// <summary>Whether the tour has already been run on this machine.</summary>
    private bool WalkthroughSeen()
    {
        try
        {
            return _configService.Current.WalkthroughSeen;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Starts the guided tour after <paramref name="delay"/>. The delay lets the tank lay
    /// out first and gives the spotlight a settled target.
    /// </summary>
    public void StartWalkthrough(TimeSpan delay)
    {
        // Questions from the engine wait until the tour has finished.
        _viewModel.HoldQuestions = true;

        // The tour's spotlight needs the window on screen to anchor to.
        if (!IsVisible)
        {
            ShowFromTray();
        }
        _walkthroughAttempts = 0;
        DispatcherTimer timer = new() { Interval = delay };
        timer.Tick += (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            TryStartWalkthrough();
        };
        timer.Start();
    }

    /// <summary>
    /// Starts the tour once the tank has laid out and is ready, or after 40 attempts
    /// 300ms apart regardless.
    /// </summary>
    private void TryStartWalkthrough()
    {
        if (Walkthrough.IsActive)
        {
            return;
        }
        if ((Tank.HasLayout && _viewModel.TankReady) || _walkthroughAttempts >= 40)
        {
            Walkthrough.Start(BuildTour(), SetupCompleted() ? "Done" : "Set up ValdeRio");
            return;
        }
        // Poll until the tank is ready.
        _walkthroughAttempts++;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            TryStartWalkthrough();
        };
        timer.Start();
    }

    private IReadOnlyList<WalkthroughStep> BuildTour()
    {
        // Before Setup has been completed, the tour leads on to it.
        bool firstRun = !SetupCompleted();
        return
        [
            new WalkthroughStep(
                "Welcome to ValdeRio",
                firstRun
                    ? "This is a preview of your PC. The wide area at the top is your home drive, where your launchers install games. ValdeRio keeps it as empty as it can, so every new download fits; the empty part is its free space."
                    : "This is your home drive, where your launchers install games. ValdeRio keeps it as empty as it can, so every new download fits. The empty part is its free space.",
                () => Tank.HomeRect is { } home ? Tank.TransformToVisual(Walkthrough).TransformBounds(home) : null),
            new WalkthroughStep(
                "Your other drives",
                "Each column below is one of your other drives, fastest on the left. Games you play are kept on a fast drive; games you have not played for a while move to the slowest. A game always moves whole, never split across drives.",
                () => Tank.HeadsRect is { } heads ? Tank.TransformToVisual(Walkthrough).TransformBounds(heads) : null),
            new WalkthroughStep(
                "Every block is a game",
                "Amber blocks were played recently; blue blocks have not been played for a while. Click a block for its details. Drag it onto a drive to pin it there, or onto your home drive to bring it home.",
                () => Tank.LargestBlockRect is { } block
                    ? Tank.TransformToVisual(Walkthrough).TransformBounds(block)
                    : (Tank.HeadsRect is { } heads ? Tank.TransformToVisual(Walkthrough).TransformBounds(heads) : null)),
            new WalkthroughStep(
                "It runs by itself",
                "New downloads are stored as they finish, and your drives are re-organized while you are away. Close this window and ValdeRio keeps going from the tray; the icon shows what it is doing.",
                () => StatusBar is { IsVisible: true } status
                    ? status.TransformToVisual(Walkthrough)
                        .TransformBounds(new Rect(0, 0, status.ActualWidth, status.ActualHeight))
                    : null),
            firstRun
                ? new WalkthroughStep(
                    "That is the idea",
                    "Your launchers work exactly as they did. Next come three quick questions: where each launcher installs, which drives to include, and you are done. You can replay this tour from Settings.",
                    () => null)
                : new WalkthroughStep(
                    "That is all",
                    "Your launchers work exactly as they did. Come back here whenever you want to see where things are. You can replay this tour from Settings.",
                    () => null)
        ];
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
        {
            return;
        }
        if (IsLoaded)
        {
            // An ordinary minimize goes to the tray.
            HideToTray();
            return;
        }
        // A window that has never been loaded only hides.
        Hide();
    }

    private void OnTrayRestoreRequested(object? sender, EventArgs e)
    {
        ShowFromTray();
    }

    private void OnTrayExitRequested(object? sender, EventArgs e)
    {
        _exitRequested = true;
        Dispatcher.Invoke(new Action(Close));
    }

    /// <summary>
    /// Closes the window and exits, stopping a busy engine without asking.
    /// </summary>
    public void ExitFromSignal()
    {
        _exitRequested = true;
        _exitSilently = true;
        Close();
    }

    /// <summary>
    /// Asks whether to stop the running operation and close, and stops it if so.
    /// </summary>
    private bool ConfirmCloseWhileBusy()
    {
        return HydraDialog.Confirm(
                this,
                "ValdeRio is busy",
                $"{_operations.CurrentOperation} is still running.",
                "Stop it and close ValdeRio? It stops at the next safe point, so no game is left half-moved. Keep running leaves ValdeRio open until it finishes.",
                "Stop and close",
                "Keep running")
            && StopAndWait();
    }

    /// <summary>
    /// Cancels the running operation and waits up to 30 seconds for the engine to become
    /// idle. The window counts as closable also when it does not drain in time.
    /// </summary>
    private bool StopAndWait()
    {
        _operations.Cancel();
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            _operations.WaitForIdleAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        return true;
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing normally hides to the tray, where ValdeRio keeps running - once the window
        // started in the tray or Setup is done.
        if (!_exitRequested && (_startedInTray || SetupCompleted()))
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        // A busy engine is stopped at a safe point first - silently, or after asking.
        if (_operations.IsBusy
            && !(_exitSilently ? StopAndWait() : ConfirmCloseWhileBusy()))
        {
            e.Cancel = true;
            _exitRequested = false;
            return;
        }

        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _trayIcon.RestoreRequested -= OnTrayRestoreRequested;
        _trayIcon.ExitRequested -= OnTrayExitRequested;
        _trayIcon.Dispose();
        _viewModel.Dispose();
        Application.Current.Shutdown();
    }
}
