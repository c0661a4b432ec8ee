namespace ValdeRio.UI.Services;

/// <summary>Whether ValdeRio starts, in the tray, when the person signs in to Windows.</summary>
public interface IStartupRegistration
{
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);
}
