namespace ValdeRio.UI;

using System.Windows;

/// <summary>
/// The application. Holds the service container its windows resolve from.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>The container, for code outside the XAML's own DI.</summary>
    public System.IServiceProvider Services { get; set; } = null!;

    public App()
    {
        InitializeComponent();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    // Reached when a crash would otherwise close the application silently: the error is shown
    // and the application keeps running.
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The full exception text, stack included, is shown rather than just the message, so the
        // box can be read back to find where it came from.
        System.Windows.MessageBox.Show(
            e.Exception.ToString(),
            "ValdeRio encountered an error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking it handled is what keeps the application running; without it the dispatcher
        // rethrows and the process ends after the message box closes.
        e.Handled = true;
    }
}
