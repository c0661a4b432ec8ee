/*
 * Hosts the onboarding view model in a themed window. The view model's permission questions go to
 * a dialog owned by this window. When the view model asks to close, its completion flag becomes
 * the dialog result if the window was shown modally. The close handler is detached once the window
 * has closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ValdeRio.UI.Services;
using ValdeRio.UI.ViewModels;
using System.Text.RegularExpressions;

namespace ValdeRio.UI;

public partial class OnboardingWizardWindow : Window
{
    private readonly OnboardingViewModel _viewModel;

    public OnboardingWizardWindow(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        WindowTheme.Apply(this);
        WindowTheme.SetTitleContent(this, FindResource("TitleExtras"));
        var workArea = SystemParameters.WorkArea;
        // Keeps the window at least 60 pixels shorter than the work area: a 900-high design on an
        // 800-high work area becomes 740.
        Height = Math.Min(Height, workArea.Height - 60);
        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.PermissionProblemRequested = problem =>
            HomePermissionDialog.Ask(this, problem);
        _viewModel.CloseRequested += OnCloseRequested;
        Closed += OnClosed;
    }
    
    /// <summary>
    /// Asks the wizard to start on the drives screen rather than at the beginning.
    /// </summary>
    public void StartAtDrives() => _viewModel.StartAtDrives();

    private static readonly Regex NonNumeric = new("[^0-9]", RegexOptions.Compiled);

    private void OnNumericInput(object sender, TextCompositionEventArgs e)
    {
        // Marks the input handled, which drops it, whenever it holds any non-digit: "7" passes,
        // "7a" or "-" does not.
        e.Handled = NonNumeric.IsMatch(e.Text);
    }

    private void OnCloseRequested(object? sender, bool completed)
    {
        try { DialogResult = completed; }
        catch (InvalidOperationException) { /* the wizard is not shown modally */ }
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
    }
}
