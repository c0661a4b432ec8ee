/*
 * Shows progress while games are brought home, and turns every close attempt into a cancellation
 * until the caller sets Finished, so closing the window acts like Stop. Report posts its update
 * through the Dispatcher, so it can be called from any thread. A null percent shows an
 * indeterminate bar.
 */
using System.Windows;
using ValdeRio.Engine.Abstractions;
using ValdeRio.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValdeRio.UI;

public partial class UninstallWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();

    public UninstallWindow()
    {
        InitializeComponent();
        WindowTheme.Apply(this);
        Closing += (_, args) =>
        {
            if (!Finished)
            {
                args.Cancel = true;
                _cancel.Cancel();
            }
        };
    }

    public CancellationToken Token => _cancel.Token;
    public bool Finished { get; set; }

    public void Report(string detail, double? percent)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Detail.Text = detail;
            Progress.IsIndeterminate = percent is null;
            Progress.Value = percent ?? 0;
        });
    }

    private void OnStop(object sender, RoutedEventArgs e)
    {
        StopButton.IsEnabled = false;
        Detail.Text = "Stopping at the next safe point...";
        _cancel.Cancel();
    }
}
