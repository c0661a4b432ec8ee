using System.ComponentModel;
using System.Diagnostics;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// The last steps of a move as one command line of Windows' command processor, started with the
/// <c>runas</c> verb so Windows asks once and no permission is changed.
/// </summary>
public sealed class ElevatedSwap(IJunctionService links) : IElevatedSwap
{
    private static string CommandProcessor => Path.Combine(Environment.SystemDirectory, "cmd.exe");

    public bool IsAvailable => OperatingSystem.IsWindows() && File.Exists(CommandProcessor);

    public async Task<bool> SwapAsync(string originalPath, string storedPath, FolderHold? hold, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var name = Path.GetFileName(originalPath);
        var aside = originalPath + ".valderio-old";
        var (pause, restart) = PauseAndRestart(hold);

        // The original is removed only once the link stands; when the link fails the original
        // gets its name back. The launcher is started again whatever happened.
        var steps = $"{pause}ren \"{originalPath}\" \"{Path.GetFileName(aside)}\" && " +
            $"(mklink /J \"{originalPath}\" \"{storedPath}\" >nul && rmdir /s /q \"{aside}\" || " +
            $"(if not exist \"{originalPath}\" ren \"{aside}\" \"{name}\")){restart}";
        var start = new ProcessStartInfo(CommandProcessor, $"/d /s /c \"{steps}\"")
        {
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(start)!;
            // Once Windows has said yes the steps run to their end; stopping halfway would leave
            // the game half-moved.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Win32Exception)
        {
            // The person declined Windows' prompt: nothing was changed.
            return false;
        }

        return links.ReadLink(originalPath) is { } target
            && string.Equals(Path.TrimEndingDirectorySeparator(target), Path.TrimEndingDirectorySeparator(Path.GetFullPath(storedPath)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The commands that stop the holding launcher (its description is its program's name) and
    /// start it again through Explorer, so it does not come back with administrator rights.
    /// </summary>
    private static (string Pause, string Restart) PauseAndRestart(FolderHold? hold)
    {
        if (hold is null)
        {
            return (string.Empty, string.Empty);
        }

        var processes = Process.GetProcessesByName(hold.Description);
        string? program = null;
        var pause = string.Empty;
        foreach (var process in processes)
        {
            try
            {
                program ??= process.MainModule?.FileName;
            }
            catch (Win32Exception)
            {
                // Its path is unreadable; it is still stopped, and the person starts it again.
            }

            pause += $"taskkill /f /pid {process.Id} >nul 2>&1 & ";
            process.Dispose();
        }

        if (pause.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        // A moment for the stopped launcher to let go of its folders.
        pause += "ping -n 3 127.0.0.1 >nul & ";
        return (pause, program is null ? string.Empty : $" & start \"\" explorer.exe \"{program}\"");
    }
}
