namespace ValdeRio.UI;

using ValdeRio.UI.ViewModels;

/// <summary>The one question this asks.</summary>
public static class HomePermissionDialog
{
    /// <summary>
    /// Asks what to do about a launcher's games folder that Windows keeps locked.
    /// </summary>
    public static HomePermissionChoice Ask(System.Windows.Window owner, HomePermissionProblem problem)
    {
        // What ValdeRio means by it: the operation a move needed, in plain words. The detail
        // underneath has the problem itself.
        string cause = $"Windows only lets an administrator add or rename things inside {problem.Path}. ValdeRio has to do that to leave a shortcut behind when it moves one of your {problem.Launcher} games to another drive.";

        // Which question is asked depends on whether the administrator path exists at all; without
        // it, asking each time is never offered.
        if (problem.CanUseAdministrator)
        {
            // Closing the dialog without a button gives null, and the cast then yields null too,
            // so a dismissed question becomes Cancel rather than either answer.
            return HydraDialog.Ask(
                owner,
                "This folder needs permission",
                $"{problem.Launcher} installs somewhere Windows keeps locked",
                cause + " ValdeRio can ask you for permission at the moment it moves a game - Windows shows its own prompt, and nothing about the folder's permissions is changed.",
                items: null,
                problem.Problem,
                new DialogChoice("Pick a different folder", HomePermissionChoice.PickAnother),
                new DialogChoice("Ask me each time", HomePermissionChoice.UseAdministrator, IsPrimary: true)) as HomePermissionChoice?
                ?? HomePermissionChoice.Cancel;
        }

        // Only one answer is offered, and the result is ignored: closing the box and clicking the
        // button both come back as PickAnother.
        HydraDialog.Ask(
            owner,
            "This folder is locked down",
            $"ValdeRio cannot move games out of {problem.Launcher}'s folder",
            cause + " The helper that would ask for permission is not installed beside ValdeRio, so pick a different folder or reinstall ValdeRio.",
            items: null,
            problem.Problem,
            new DialogChoice("Pick a different folder", HomePermissionChoice.PickAnother, IsPrimary: true));

        return HomePermissionChoice.PickAnother;
    }
}
