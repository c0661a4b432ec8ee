/*
 * Turns command-line arguments into startup switches, reading them left to right and ignoring
 * case. Unknown arguments are ignored, except a bare first argument, which is taken as the
 * configuration path.
 */
using System;
using System.IO;

namespace ValdeRio.UI.Services;

/// <summary>Command-line switches for ValdeRio.</summary>
public sealed record StartupOptions(string? ConfigPath, bool Headless, bool ShowRequested, bool ExitRequested = false, bool UninstallRequested = false)
{
    public static StartupOptions Parse(string[] args)
    {
        string? config = null;
        var fromStartup = false;
        var show = false;
        var exit = false;
        var uninstall = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                // With no argument after it, --config falls to the default case and is ignored. A
                // later --config replaces an earlier path.
                case "--config" when i + 1 < args.Length:
                    config = Path.GetFullPath(args[++i]);
                    break;
                case "--tray":
                    fromStartup = true;
                    break;
                case "--show":
                    show = true;
                    break;
                case "--exit":
                    exit = true;
                    break;
                case "--uninstall":
                    uninstall = true;
                    break;
                default:
                    if (i == 0 && !args[i].StartsWith("--", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(args[i]))
                    {
                        config = Path.GetFullPath(args[i]);
                    }
                    break;
            }
        }

        // Without --tray the window is shown; with --tray ValdeRio starts headless unless --show
        // is also given, so "--tray --show" gives Headless false and ShowRequested true.
        return new StartupOptions(config, Headless: fromStartup && !show, ShowRequested: show || !fromStartup, ExitRequested: exit, UninstallRequested: uninstall);
    }
}
