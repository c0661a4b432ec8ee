/*
 * Opens the Windows folder browser titled with the description and returns the chosen folder, or
 * null when the person cancels.
 */
using System.Windows.Forms;
using System.IO;

namespace ValdeRio.UI.Services;

public sealed class FolderPickerService : IFolderPickerService
{
    public string? PickFolder(string description, string? initialPath = null)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };

        // A blank or missing start folder is skipped, leaving the dialog's default.
        if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
        {
            dialog.SelectedPath = initialPath;
        }

        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
