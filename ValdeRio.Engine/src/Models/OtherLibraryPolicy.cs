namespace ValdeRio.Engine.Models;

/// <summary>What happens to games found in a Steam library other than the home one.</summary>
public enum OtherLibraryPolicy
{
    Ask,
    Manage,
    Leave,
}
