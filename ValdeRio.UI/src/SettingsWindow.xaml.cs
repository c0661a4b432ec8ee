using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValdeRio.UI.ViewModels;

namespace ValdeRio.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Matches any character outside ASCII 0-9, so typed text holding one is rejected whole;
    /// pasting bypasses PreviewTextInput and is not filtered here.
    /// </summary>
    private static readonly Regex NonNumeric = new("[^0-9]", RegexOptions.Compiled);

    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        Services.WindowTheme.Apply(this);
        var work = SystemParameters.WorkArea;
        // Caps the designed height to the work area less 60 pixels, so on a short screen the
        // window never opens taller than the usable desktop.
        Height = Math.Min(Height, work.Height - 60);
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Assigned rather than added, so only this window answers permission questions while it is
        // open.
        _viewModel.PermissionProblemRequested = problem => HomePermissionDialog.Ask(this, problem);
        _viewModel.CloseRequested += OnCloseRequested;
        _viewModel.ChangePlatformRequested += OnChangePlatformRequested;
        Closed += OnClosed;
    }

    /// <summary>True when the closing settings asked for the first-run walkthrough to play again.</summary>
    public bool ReplayWalkthrough { get; private set; }

    /// <summary>True when the closing settings asked to re-enter the platform IDs in use.</summary>
    public bool RequestPlatformChange { get; private set; }

    private void OnShowMeAround(object sender, RoutedEventArgs e)
    {
        ReplayWalkthrough = true;
        // Closes with false: replaying the walkthrough is not a save, and the caller reads
        // ReplayWalkthrough instead.
        OnCloseRequested(this, false);
    }

    private void OnChangePlatformRequested(object? sender, EventArgs e)
    {
        RequestPlatformChange = true;
        OnCloseRequested(this, false);
    }

    /// <summary>
    /// Selects the drive row under the pointer, so a click anywhere on the row, not only on its
    /// radio, picks that drive.
    /// </summary>
    private void OnDriveRowClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox box || e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        // The original source is whatever element inside the row was hit; ContainerFromElement
        // walks up to the ListBoxItem, and returns null for clicks outside any row.
        if (ItemsControl.ContainerFromElement(box, source) is ListBoxItem row)
        {
            row.IsSelected = true;
        }
    }

    private void OnNumericInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = NonNumeric.IsMatch(e.Text);

    private void OnCloseRequested(object? sender, bool saved)
    {
        // DialogResult is only legal while the window is showing as a dialog; after a plain
        // Show() the setter throws.
        try { DialogResult = saved; }
        catch (InvalidOperationException) { }
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unhooks both events so the view model, which may outlive this window, does not keep it
        // alive or call Close on it again.
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.ChangePlatformRequested -= OnChangePlatformRequested;
    }
}
