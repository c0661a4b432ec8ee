namespace ValdeRio.UI.Services;

/// <summary>Hands out new windows, each built by the container with what it needs.</summary>
public interface IWindowFactory
{
    SettingsWindow CreateSettings();

    PlatformSelectionWindow CreatePlatformSelection();

    OnboardingWizardWindow CreateOnboarding();
}
