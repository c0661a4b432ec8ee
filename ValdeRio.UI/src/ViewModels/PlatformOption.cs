/*
 * Holds one platform's fixed display text and a mutable enabled flag written through the base
 * SetProperty.
 */
using ValdeRio.Licensing;

namespace ValdeRio.UI.ViewModels;

public sealed class PlatformOption : ObservableObject
{
    public PlatformOption(GamePlatform platform, string displayName, string summary, bool isEnabled, bool canToggle)
    {
        Platform = platform;
        DisplayName = displayName;
        Summary = summary;
        // The field is set directly, so construction does not go through SetProperty.
        _isEnabled = isEnabled;
        CanToggle = canToggle;
    }

    public GamePlatform Platform { get; }

    public string DisplayName { get; }

    public string Summary { get; }

    private bool _isEnabled;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public bool CanToggle { get; }

    /// <summary>
    /// True only when toggling is disallowed and Platform isn't the enum's default value; CanToggle
    /// false with the default platform gives false.
    /// </summary>
    public bool Locked => !CanToggle && Platform != default;
}
