using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

public interface ILauncherActivity
{
    /// <summary>The launcher holding the game's folder open, or null.</summary>
    FolderHold? HoldOn(string virtualPath);

    /// <summary>Whether a launcher has a game running now.</summary>
    bool IsGameRunning();
}
