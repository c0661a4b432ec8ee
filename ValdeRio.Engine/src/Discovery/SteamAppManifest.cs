namespace ValdeRio.Engine.Discovery;

/// <summary>Reads the games a Steam library holds from its <c>steamapps/appmanifest_*.acf</c> files.</summary>
public static class SteamAppManifest
{
    /// <summary>
    /// Every game the library's manifests describe. A manifest that cannot be read is skipped, so
    /// one broken file does not hide the rest; a library without <c>steamapps</c> throws.
    /// </summary>
    public static IReadOnlyList<SteamAppState> ReadAll(string libraryPath)
    {
        var states = new List<SteamAppState>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(libraryPath, "steamapps"), "appmanifest_*.acf"))
        {
            try
            {
                if (SteamKeyValues.Parse(File.ReadAllText(file)).GetValueOrDefault("AppState") is Dictionary<string, object> app)
                {
                    states.Add(Read(app));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                // Steam may be rewriting the file, or it is damaged: the other games still count.
            }
        }

        return states;
    }

    private static SteamAppState Read(Dictionary<string, object> app)
    {
        string? Text(string key) => app.GetValueOrDefault(key) as string;
        long Number(string key) => long.TryParse(Text(key), out var number) ? number : 0;

        // Steam writes 0 for a game never played.
        var lastPlayed = Number("LastPlayed");
        return new SteamAppState
        {
            AppId = Text("appid") ?? string.Empty,
            Name = Text("name"),
            InstallDir = Text("installdir") ?? string.Empty,
            SizeOnDisk = Number("SizeOnDisk"),
            LastPlayed = lastPlayed > 0 ? DateTimeOffset.FromUnixTimeSeconds(lastPlayed) : null,
        };
    }
}
