using System;
using System.IO;

namespace ValdeRio.UI.Services;

/// <summary>Where ValdeRio keeps its own files.</summary>
public static class AppPaths
{
    /// <summary>The folder ValdeRio's own files live in.</summary>
    public static string DataDirectory { get; } = Resolve();

    /// <summary>True when the files sit beside the program; false when the installed copy keeps them in the shared data folder.</summary>
    public static bool IsPortable { get; private set; }

    /// <summary>
    /// A config file or portable.txt beside the program means portable mode, which takes priority
    /// over the shared data folder.
    /// </summary>
    private static string Resolve()
    {
        var beside = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(beside, "valderio.config.json")) || File.Exists(Path.Combine(beside, "portable.txt")))
        {
            IsPortable = true;
            return beside;
        }

        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeRioData");
        try
        {
            Directory.CreateDirectory(data);
            return data;
        }
        catch
        {
            // When the shared folder cannot be created, the program falls back to its own folder
            // and reports itself as portable.
            IsPortable = true;
            return beside;
        }
    }
}
