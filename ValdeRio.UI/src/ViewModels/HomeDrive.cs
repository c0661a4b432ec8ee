namespace ValdeRio.UI.ViewModels;

/// <summary>A drive a launcher installs onto.</summary>
/// <param name="DriveKey">The drive, as "D:".</param>
/// <param name="LauncherNames">The launchers installing there, as people read them: "Steam and Epic Games".</param>
/// <param name="IsIncludedDestination">Whether ValdeRio also stores games on it, so it is doing both jobs.</param>
public sealed record HomeDrive(string DriveKey, string LauncherNames, bool IsIncludedDestination);
