/*
 * Decides what happens to games still stored on other drives when the program is uninstalled, then
 * frees the license seat if the uninstall goes ahead. Decide reads the manifest and asks the
 * person through HydraDialog. For "bring them home" it runs the startup scan service's
 * RevertAllAsync behind an UninstallWindow and relays status events into that window. It then
 * re-reads the manifest to judge the outcome, and it turns off startup registration on every path
 * that returns Proceed. Run releases the license only after Decide has returned Proceed.
 */
using System.IO;
using System.Windows.Threading;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace ValdeRio.UI;

public static class UninstallFlow
{
    /// <summary>
    /// Run and Decide return only these two values.
    /// </summary>
    public const int Proceed = 0;
    public const int Cancelled = 2;

    public static int Run(IServiceProvider services)
    {
        var decision = Decide(services);
        // A cancelled uninstall leaves the license untouched.
        if (decision == Proceed)
        {
            ReleaseLicense(services);
        }
        return decision;
    }

    /// <summary>
    /// Tells the license server this machine is leaving, so the seat it used comes back for
    /// another machine.
    /// </summary>
    private static void ReleaseLicense(IServiceProvider services)
    {
        try
        {
            var licensing = services.GetService<ILicenseManager>();
            // Nothing is released when no license manager is registered or when the license is not
            // currently valid.
            if (licensing is null || licensing.GetInfo().Status != LicenseStatus.Valid)
            {
                return;
            }

            // Caps the server call at 15 seconds and waits on it synchronously, since Run itself
            // is synchronous.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var released = licensing.DeactivateAsync(limit.Token).GetAwaiter().GetResult();
            // The returned flag only picks the log message; the uninstall carries on the same way
            // either way.
            services.GetRequiredService<IHydraLogger>().Info("Uninstall",
                released
                    ? "License released for use on another machine."
                    : "License removed locally; the server could not be reached to free the slot.");
        }
        catch (Exception exception)
        {
            // Never block an uninstall on this: the machine leaves either way.
            services.GetRequiredService<IHydraLogger>().Warning(
                "Uninstall", "Could not release the license: " + exception.Message);
        }
    }

    private static int Decide(IServiceProvider services)
    {
        var logger = services.GetRequiredService<IHydraLogger>();
        var startup = services.GetRequiredService<ValdeRio.UI.Services.IStartupRegistration>();
        var manifest = services.GetRequiredService<IHydraManifestService>();
        var spaces = services.GetRequiredService<ISpaceManager>();
        var scan = services.GetRequiredService<IStartupScanService>();
        var status = services.GetRequiredService<IStatusService>();
        // The uninstaller never goes through the normal startup, so the application object and
        // its services are set up here.
        var app = new App();
        app.Services = services;

        logger.Info("Uninstall", "The uninstaller asked what to do with stored games.");
        // Only games whose status is Stored count here, and this list drives the dialog text, the
        // size total and the log.
        var storedGames = manifest.Current.Games.Where(game => game.Status == GameStatus.Stored).ToList();
        // With nothing stored there is nothing to ask, so startup is switched off and the
        // uninstall proceeds without any dialog.
        if (storedGames.Count == 0)
        {
            startup.SetEnabled(false);
            logger.Info("Uninstall", "No game is stored; nothing to bring home.");
            return Proceed;
        }

        // Example: stored games of 40 GB and 80 GB need 120 GB, so with 100 GB free on the home
        // drive fits is false. fits only changes the footnote wording and does not remove the
        // "Bring them home" choice.
        var neededBytes = storedGames.Sum(game => game.SizeDistribution.TotalBytes);
        var capacity = spaces.GetCapacity();
        var homeName = capacity.Home?.DriveKey ?? "the home drive";
        var freeBytes = capacity.HomeFreeBytes;
        var fits = freeBytes >= neededBytes;

        var caption = "Uninstall ValdeRio";
        var headline = storedGames.Count == 1
            ? storedGames[0].Name + " is stored on another drive."
            : $"{storedGames.Count} games are stored on your other drives.";
        var detail = "The junctions ValdeRio left keep working without it: your launchers and games " +
                     "carry on running from the other drives. You can bring everything back to its own " +
                     "drive first, or leave it where it is and bring games home later by deleting the " +
                     "junction and copying the folder back.";
        // The largest games are listed first.
        var lines = storedGames
            .OrderByDescending(game => game.SizeDistribution.TotalBytes)
            .Select(game => $"{game.Name} ({SizeDistribution.Humanize(game.SizeDistribution.TotalBytes)}, on {game.StoredDriveKey})")
            .ToList();
        var footnote = fits
            ? $"Bringing everything home needs {SizeDistribution.Humanize(neededBytes)} on {homeName}; {SizeDistribution.Humanize(freeBytes)} is free."
            : $"Bringing everything home needs {SizeDistribution.Humanize(neededBytes)} on {homeName}, but only {SizeDistribution.Humanize(freeBytes)} is free. Some games would stay stored.";

        var choice = HydraDialog.Ask(null, caption, headline, detail, lines, footnote,
            new DialogChoice("Bring them home", "home", true, "Copy every stored game back to its own drive, then uninstall."),
            new DialogChoice("Leave them stored", "leave", false, "Uninstall now. The games keep running from where they are."),
            new DialogChoice("Keep ValdeRio", "cancel", false, "Stop the uninstall.")) as string;

        switch (choice)
        {
            case "leave":
                // They chose to keep their library stored after the app is gone: drop the startup entry too.
                startup.SetEnabled(false);
                logger.Info("Uninstall", $"{storedGames.Count} game(s) left stored at the person's request.");
                return Proceed;
            case "home":
                break;
            // Any other result is treated as Keep ValdeRio, including the null that the as-cast
            // gives when Ask returns something that is not a string.
            default:
                logger.Info("Uninstall", "Uninstall canceled.");
                return Cancelled;
        }

        var window = new UninstallWindow();
        RevertReport? report = null;
        Exception? failure = null;
        // Only active progress updates reach the window, and the detail, when present, is appended
        // to the title after a dash.
        void OnProgress(object? sender, ProgressUpdate update)
        {
            if (update.IsActive)
            {
                window.Report(string.IsNullOrEmpty(update.Detail) ? update.Title : $"{update.Title} - {update.Detail}", update.Percent);
            }
        }
        // Move updates show the folder name taken from the virtual path, with that move's own
        // percent.
        void OnMove(object? sender, MoveProgress? move)
        {
            if (move is not null)
            {
                window.Report($"Bringing {Path.GetFileName(move.VirtualPath)} home · {move.Percent:0}%", move.Percent);
            }
        }
        // The handlers are subscribed before the window opens and removed once ShowDialog returns,
        // so they only feed this window.
        status.ProgressChanged += OnProgress;
        status.MoveChanged += OnMove;
        // The revert starts on a pool thread once the window has loaded, so the dialog's message
        // loop keeps running while games are copied. The window's token carries a Stop into
        // RevertAllAsync.
        window.Loaded += (_, _) => _ = Task.Run(async () =>
        {
            try
            {
                report = await scan.RevertAllAsync(window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The person asked to stop; whatever was moved stays moved.
            }
            catch (Exception exception)
            {
                failure = exception;
                logger.Error("Uninstall", "Bringing games home failed.", exception);
            }
            finally
            {
                // Whatever the outcome, the close is posted back to the window's thread with
                // Finished set first, because the window refuses to close while Finished is false.
                window.Dispatcher.BeginInvoke(() =>
                {
                    window.Finished = true;
                    window.Close();
                });
            }
        });
        // Blocks until the finally block above closes the window.
        window.ShowDialog();
        status.ProgressChanged -= OnProgress;
        status.MoveChanged -= OnMove;

        // Judge by the manifest, not by who won the race: a Stop clicked just as the last
        // game finished must not turn a finished job into a failure.
        var stillStored = manifest.Current.Games.Count(game => game.Status == GameStatus.Stored);
        if (stillStored == 0 && failure is null)
        {
            startup.SetEnabled(false);
            logger.Info("Uninstall", $"Everything is home. {report?.Describe()}");
            return Proceed;
        }

        // The reason shown is chosen in this order: the exception message, then a stop by the
        // person, then the revert report's description, then a fixed fallback.
        var cause = failure is not null
            ? failure.Message
            : window.Token.IsCancellationRequested ? "you stopped it" : report?.Describe() ?? "some games could not be copied back";
        var captionIncomplete = "Not everything came home";
        var headlineIncomplete = stillStored == 1
            ? "One game is still stored on another drive."
            : $"{stillStored} games are still stored on other drives.";
        // The first letter of the reason is capitalised, so "you stopped it" becomes "You stopped
        // it. They keep working...".
        var question = $"{char.ToUpperInvariant(cause[0])}{cause[1..]}. They keep working from where they are. Uninstall anyway, or keep ValdeRio and try again later?";
        // Declining returns Cancelled with the games still stored; accepting disables startup and
        // proceeds.
        if (!HydraDialog.Confirm(null, captionIncomplete, headlineIncomplete, question,
                "Uninstall anyway", "Keep ValdeRio"))
        {
            return Cancelled;
        }
        startup.SetEnabled(false);
        return Proceed;
    }
}
