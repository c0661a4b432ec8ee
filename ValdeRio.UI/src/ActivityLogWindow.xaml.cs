namespace ValdeRio.UI;

using ValdeRio.UI.ViewModels;

/// <summary>
/// What ValdeRio has done in this session.
/// </summary>
public partial class ActivityLogWindow : System.Windows.Window
{
    public ActivityLogWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        Services.WindowTheme.Apply(this);

        // The session's view model, not one method's: this window can open before anything has been
        // moved.
        DataContext = viewModel;

        // The newest account is the one someone opened this to read. A session full of them
        // would otherwise open at the top and make them hunt for it.
        Loaded += (_, _) => LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Runs on every change to the log, so an entry added while the window is open stays in view as
    /// well as the ones there when it opened.
    /// </summary>
    private void OnLogChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => LogBox.ScrollToEnd();
}
