using Microsoft.Extensions.DependencyInjection;

namespace ValdeRio.UI.Services;

/// <summary>
/// Resolves the windows from the container. They are registered transient, so each call gives
/// a fresh window with a fresh view model.
/// </summary>
public sealed class WindowFactory : IWindowFactory
{
    private readonly IServiceProvider _services;

    public WindowFactory(IServiceProvider services)
    {
        _services = services;
    }

    public SettingsWindow CreateSettings() => _services.GetRequiredService<SettingsWindow>();

    public PlatformSelectionWindow CreatePlatformSelection() => _services.GetRequiredService<PlatformSelectionWindow>();

    public OnboardingWizardWindow CreateOnboarding() => _services.GetRequiredService<OnboardingWizardWindow>();
}
