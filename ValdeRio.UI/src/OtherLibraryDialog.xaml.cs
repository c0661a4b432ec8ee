/*
 * Lists the games found in other libraries, outside the folder Steam installs into, by name and
 * size, and records which of four buttons the person pressed as the decision. The headline names
 * the game when there is one and gives the count otherwise. Any button except Later sets a true
 * dialog result when the dialog is shown modally. Closing the window any other way leaves the
 * decision at Ignore.
 */
using System;
using System.Linq;
using System.Windows;
using ValdeRio.Engine.Models;
using ValdeRio.UI.Services;

namespace ValdeRio.UI;

public partial class OtherLibraryDialog : Window
{
    /// <summary>
    /// What should happen to the other library's games. Ignore when the dialog
    /// is dismissed any other way, so nothing is moved by accident.
    /// </summary>
    public OtherLibraryDecision Decision { get; private set; } = OtherLibraryDecision.Ignore;

    public OtherLibraryDialog(OtherLibraryInstallsDetectedEventArgs args)
    {
        InitializeComponent();
        WindowTheme.Apply(this);

        var libraries = string.Join(", ", args.Libraries);
        // With exactly one install the headline names that game; otherwise it states the count,
        // for example "3 games are in ...".
        Headline.Text = args.Installs.Count == 1
            ? $"{args.Installs[0].Name} is in {libraries}, not the folder Steam installs into."
            : $"{args.Installs.Count} games are in {libraries}, not the folder Steam installs into.";
        Body.Text = "Storing a game moves it whole to one of your included drives and " +
                    "leaves a junction where Steam looks for it, just like a game in the " +
                    "folder Steam installs into. You may have put these games there on " +
                    "purpose, so it is your call. ValdeRio remembers your choice for each game.";

        // Sorted by name, ignoring case, so the list reads alphabetically whatever the
        // capitalisation.
        foreach (var install in args.Installs.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            GameList.Items.Add($"{install.Name}  -  {SizeDistribution.Humanize(install.SizeBytes)}");
    }

    private void OnManage(object sender, RoutedEventArgs e) => Close(OtherLibraryDecision.Manage);
    private void OnAlways(object sender, RoutedEventArgs e) => Close(OtherLibraryDecision.Always);
    private void OnLeave(object sender, RoutedEventArgs e) => Close(OtherLibraryDecision.Leave);
    private void OnLater(object sender, RoutedEventArgs e) => Close(OtherLibraryDecision.Ignore);

    private void Close(OtherLibraryDecision decision)
    {
        Decision = decision;
        // Later maps to Ignore and so to a false result, which means a modal caller sees true only
        // for a real choice.
        try { DialogResult = decision != OtherLibraryDecision.Ignore; }
        catch (InvalidOperationException) { /* shown non-modally */ }
        Close();
    }
}
