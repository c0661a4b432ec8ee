namespace ValdeRio.UI.Services;

/// <summary>The icon in the notification area, where ValdeRio lives while its window is closed.</summary>
public interface ITrayIconService : IDisposable
{
    /// <summary>The person asked for the window (double-click, or Open in the menu).</summary>
    event EventHandler RestoreRequested;

    /// <summary>The person chose Exit in the icon's menu.</summary>
    event EventHandler ExitRequested;

    /// <summary>Shows the icon, and the balloon when one is given.</summary>
    void Show(string tooltip, string? balloon);

    void SetState(TrayState state, string tooltip);
}
