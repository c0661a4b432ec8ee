namespace ValdeRio.UI.ViewModels;

/// <summary>The answer to a launcher's games folder that Windows keeps locked.</summary>
public enum HomePermissionChoice
{
    /// <summary>Let Windows do the locked steps with administrator rights when a game moves.</summary>
    UseAdministrator,
    /// <summary>Choose another folder for the launcher instead.</summary>
    PickAnother,
    /// <summary>The question was dismissed without an answer.</summary>
    Cancel,
}
