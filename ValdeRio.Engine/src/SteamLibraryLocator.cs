using Microsoft.Win32;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Discovery;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Finds the Steam libraries on this PC: Steam's own folder, the libraries Steam lists in
/// <c>steamapps/libraryfolders.vdf</c>, and those the configuration names.
/// </summary>
public sealed class SteamLibraryLocator(IConfigService config) : ISteamLibraryLocator
{
    public Task<IReadOnlyList<SteamLibrary>> DetectAsync(CancellationToken cancellationToken = default)
    {
        var steamFolder = SteamFolder();
        var candidates = new List<string>();
        if (steamFolder is not null)
        {
            candidates.Add(steamFolder);
        }

        try
        {
            candidates.AddRange(config.Current.SteamLibraries);
        }
        catch (InvalidOperationException)
        {
            // No configuration loaded yet: Steam's own list is all there is to go on.
        }

        // Each library's own list is read as it is found, so a library Steam lists only in a
        // second library's file is found too; a folder is kept once, and only while it is a library.
        var libraries = new List<SteamLibrary>();
        for (var i = 0; i < candidates.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var library = Library(candidates[i], steamFolder);
            if (library is null || libraries.Any(known => string.Equals(known.Path, library.Path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            libraries.Add(library);
            candidates.AddRange(ListedLibraries(library.Path));
        }

        return Task.FromResult<IReadOnlyList<SteamLibrary>>(libraries);
    }

    /// <summary>
    /// The library the person chose as home, when it is still there; otherwise the one inside
    /// Steam's own folder, which is where Steam installs until told otherwise.
    /// </summary>
    public Task<SteamLibrary?> FindDefaultLibraryAsync(IReadOnlyList<SteamLibrary> libraries, CancellationToken cancellationToken)
    {
        var home = string.Empty;
        try
        {
            home = Normalize(config.Current.SteamLibraryPath) ?? string.Empty;
        }
        catch (InvalidOperationException)
        {
            // No configuration loaded yet, so no home has been chosen.
        }

        var chosen = libraries.FirstOrDefault(library => string.Equals(library.Path, home, StringComparison.OrdinalIgnoreCase))
            ?? libraries.FirstOrDefault(library => library.IsSteamInstall);
        return Task.FromResult(chosen);
    }

    /// <summary>People often pick the <c>steamapps</c> folder itself, so its parent counts as well.</summary>
    public SteamLibrary? Describe(string path)
    {
        var steamFolder = SteamFolder();
        return Library(path, steamFolder) ?? Library(Path.GetDirectoryName(Normalize(path)), steamFolder);
    }

    private static SteamLibrary? Library(string? path, string? steamFolder)
    {
        var root = Normalize(path);
        if (root is null || !Directory.Exists(Path.Combine(root, "steamapps")))
        {
            return null;
        }

        long free = 0;
        try
        {
            free = new DriveInfo(root).AvailableFreeSpace;
        }
        catch (ArgumentException)
        {
            // A network share has no drive letter to ask; its free space reads as unknown.
        }

        return new SteamLibrary
        {
            Path = root,
            GameCount = Directory.EnumerateFiles(Path.Combine(root, "steamapps"), "appmanifest_*.acf").Count(),
            FreeBytes = free,
            IsSteamInstall = string.Equals(root, steamFolder, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// The folders a library's <c>libraryfolders.vdf</c> names: each entry's "path" (current Steam)
    /// or the entry itself (older Steam wrote the folder as the value).
    /// </summary>
    private static IEnumerable<string> ListedLibraries(string libraryPath)
    {
        var file = Path.Combine(libraryPath, "steamapps", "libraryfolders.vdf");
        try
        {
            if (!File.Exists(file)
                || SteamKeyValues.Parse(File.ReadAllText(file)).GetValueOrDefault("libraryfolders") is not Dictionary<string, object> folders)
            {
                return [];
            }

            return folders.Values
                .Select(entry => entry is Dictionary<string, object> block ? block.GetValueOrDefault("path") : entry)
                .OfType<string>()
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Steam may be rewriting the file; the libraries found elsewhere still count.
            return [];
        }
    }

    /// <summary>Steam's own folder, as Steam records it for this user; null where there is none.</summary>
    private static string? SteamFolder()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return Normalize(key?.GetValue("SteamPath") as string);
    }

    /// <summary>One spelling per folder: full, with the system's separators, no trailing separator.</summary>
    private static string? Normalize(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
