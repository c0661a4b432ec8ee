namespace ValdeRio.Engine.Platforms;

/// <summary>A game a launcher has installed, where it installed it.</summary>
public sealed record InstalledGame(string InstallPath);
