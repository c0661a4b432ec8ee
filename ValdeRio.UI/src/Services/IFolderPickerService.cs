namespace ValdeRio.UI.Services;

/// <summary>Asks the person for a folder, so view models never open a dialog themselves.</summary>
public interface IFolderPickerService
{
    /// <summary>The chosen folder, or null when the dialog was cancelled.</summary>
    string? PickFolder(string description, string? initialPath = null);
}
