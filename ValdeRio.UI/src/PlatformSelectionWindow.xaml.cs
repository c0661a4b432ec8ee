/*
 * Lets the person pick which launchers the app manages, and gives the view model two callbacks.
 * One asks for confirmation before a launcher change. The other warns about a drive that launchers
 * install onto, either because games are also stored there or because it is kept clear. When the
 * view model raises Chosen, the window closes with a true result. If the person agreed to review
 * drives, the onboarding wizard opens at its drives screen only after this window has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValdeRio.Engine.Models;
using ValdeRio.UI.Services;
using ValdeRio.UI.ViewModels;

namespace ValdeRio.UI;

public partial class PlatformSelectionWindow : Window
{
    private readonly PlatformSelectionViewModel _viewModel;
    private readonly IWindowFactory _windows;
    /// <summary>
    /// Set by the drive warning when the person picks Review drives, then read and cleared when the
    /// window closes.
    /// </summary>
    private bool _reviewDrives;

    public PlatformSelectionWindow(PlatformSelectionViewModel viewModel, IWindowFactory windows)
    {
        InitializeComponent();
        WindowTheme.Apply(this);
        _viewModel = viewModel;
        _windows = windows;
        DataContext = viewModel;

        _viewModel.ConfirmChangeRequested = ConfirmChange;
        _viewModel.ReviewDrivesRequested = ReviewDrives;
        _viewModel.Chosen += OnChosen;
        Closed += OnClosed;
    }

    /// <summary>Whether the person picked at least one launcher.</summary>
    public bool PlatformChosen { get; private set; }

    private void OnChosen(object? sender, EventArgs e)
    {
        PlatformChosen = true;
        CloseSafely();
    }

    /// <summary>
    /// Setting DialogResult throws when the window was opened with Show rather than ShowDialog; the
    /// exception is caught so that Close still runs.
    /// </summary>
    private void CloseSafely()
    {
        try { DialogResult = PlatformChosen; }
        catch (InvalidOperationException) { /* the window is not shown modally */ }
        Close();
    }

    /// <summary>
    /// Builds a sentence for launchers switched off, giving the stored game count and bytes coming
    /// home if there are any, and a sentence for launchers switched on, joined by a space. The
    /// slow-move note appears only when games come home. Returns the person's answer.
    /// </summary>
    private bool ConfirmChange(PlatformChangeSummary summary)
    {
        var detail = new List<string>();

        if (summary.SwitchedOff.Count > 0)
            detail.Add(summary.GamesComingHome > 0
                ? $"Turning off {Join(summary.SwitchedOff)} brings its {summary.GamesComingHome} stored " +
                  $"game{(summary.GamesComingHome == 1 ? "" : "s")} - {SizeDistribution.Humanize(summary.BytesComingHome)} - " +
                  "back onto their own drives first, so none are left behind a junction with nothing looking after them."
                : $"Turning off {Join(summary.SwitchedOff)} means ValdeRio stops sorting its games.");

        if (summary.SwitchedOn.Count > 0)
            detail.Add($"Turning on {Join(summary.SwitchedOn)} sorts its games across your drives alongside everything else.");

        // 1 gives "Bring 1 game home ...", and 2 gives "Bring 2 games home ...".
        var action = summary.GamesComingHome > 0
            ? $"Bring {summary.GamesComingHome} game{(summary.GamesComingHome == 1 ? "" : "s")} home and change launchers?"
            : "Change which launchers ValdeRio manages?";

        return HydraDialog.Confirm(
            this,
            title: "Change launchers",
            message: action,
            detail: string.Join(" ", detail),
            primaryText: "Apply",
            note: summary.GamesComingHome > 0
                ? "This moves real data between drives and can take a while."
                : null);
    }

    private void ReviewDrives(IReadOnlyList<HomeDrive> homes)
    {
        // Only drives marked as included destinations are doing both jobs. If there are none, the
        // message instead names every home drive as one kept clear.
        var store = homes.Where(home => home.IsIncludedDestination).ToList();
        var launchers = Join(homes.Select(home => home.LauncherNames).Distinct().ToList());
        var storeDrives = Join(store.Select(home => home.DriveKey).ToList());
        var storeLaunchers = Join(store.Select(home => home.LauncherNames).Distinct().ToList());

        var detail = store.Count > 0
            ? $"{storeDrives} is where {storeLaunchers} installs games, and ValdeRio is also storing games " +
              "there. That takes the room it needs for its own downloads."
            : $"{launchers} installs onto {Join(homes.Select(home => home.DriveKey).ToList())}. ValdeRio keeps " +
              "that drive clear rather than storing games on it.";

        _reviewDrives = HydraDialog.Confirm(
            this,
            title: "Check your drives",
            message: store.Count > 0 ? "One of your drives is doing both jobs" : "Where should games go now?",
            detail: detail + " Have a look at which drives ValdeRio stores games on?",
            primaryText: "Review drives",
            secondaryText: "Not now");
    }

    /// <summary>
    /// ["C:"] gives "C:", ["C:", "D:", "E:"] gives "C:, D: and E:", and an empty list gives an
    /// empty string.
    /// </summary>
    private static string Join(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}"
    };

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.Chosen -= OnChosen;
        if (!_reviewDrives)
            return;

        _reviewDrives = false;

        // Opened on the next turn, once this window's modal dialog has closed, so
        // nothing is ever opened modally on top of a modal window.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Any failure opening the wizard is shown rather than thrown, so it cannot take down the
            // dispatcher loop after this window is gone.
            try
            {
                var wizard = _windows.CreateOnboarding();
                // This window is already closed, so the main window, if there is one, becomes the
                // owner.
                wizard.Owner = Application.Current?.MainWindow;
                wizard.StartAtDrives();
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
        }));
    }
}
