using System.Runtime.ExceptionServices;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Moves one game whole: to an included drive with a link left where its launcher looks, between
/// included drives, and home again. A failure or cancel rolls back, so no game is left half-moved.
/// </summary>
public sealed class GameMover(
    IHydraManifestService manifest,
    IJunctionService links,
    IFolderAccessService access,
    ILauncherActivity launchers,
    IElevatedSwap elevated,
    IStatusService status,
    IHydraLogger logger,
    IConfigService config)
{
    private const string Module = "Mover";

    /// <summary>Hidden and system files belong to the game too, and a file that cannot be read must fail the move, not be skipped.</summary>
    private static readonly EnumerationOptions Everything = new() { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false };

    /// <summary>
    /// Stores <paramref name="game"/> in <paramref name="target"/>'s folder (or moves a stored game
    /// there from another drive); true when it is stored there. A blocked game is recorded and
    /// left where it is; with <paramref name="useAdministrator"/> the last steps run elevated.
    /// </summary>
    public async Task<bool> StoreAsync(ManifestGameEntry game, DriveTarget target, CancellationToken cancellationToken, bool useAdministrator = false)
    {
        var home = game.VirtualPath;
        var relocating = game.Status == GameStatus.Stored;
        var source = relocating ? links.ReadLink(home) : home;
        if (source is null)
        {
            logger.Warning(Module, $"{game.Name} is recorded as stored, but {home} is no link; it was left as it is.");
            return false;
        }

        var destination = Path.Combine(target.Path, Path.GetFileName(home));
        if (SamePath(source, destination))
        {
            return true;
        }

        // A folder that refuses the link is found before anything is copied.
        var parent = Path.GetDirectoryName(home)!;
        var administrator = useAdministrator && elevated.IsAvailable;
        if (!administrator && !links.CanCreateLinks(parent))
        {
            await BlockAsync(game, links.LinkProblem(parent)).ConfigureAwait(false);
            return false;
        }

        var (files, bytes) = Measure(source);
        Directory.CreateDirectory(target.Path);
        var room = new DriveInfo(target.Path).AvailableFreeSpace - config.Current.DriveRules.MinimumFreeGB * SpaceManager.BytesPerGB;
        if (bytes > room)
        {
            logger.Warning(Module, $"{game.Name} needs {SizeDistribution.Humanize(bytes)}, but {target.DriveKey} has only {SizeDistribution.Humanize(Math.Max(room, 0))} to spare above its reserve; it was not moved.");
            return false;
        }

        if (Directory.Exists(destination))
        {
            logger.Warning(Module, $"{destination} already exists, so {game.Name} was not moved there.");
            return false;
        }

        var aside = home + ".valderio-old";
        var kind = relocating ? MoveKind.Relocate : MoveKind.Store;
        try
        {
            await CopyAsync(source, destination, files, bytes, new MoveProgress(kind, home, target.DriveKey, 0), cancellationToken).ConfigureAwait(false);
            if (administrator)
            {
                if (!await elevated.SwapAsync(home, destination, launchers.HoldOn(home), cancellationToken).ConfigureAwait(false))
                {
                    // The copy goes only when home is as it was; otherwise it may be the game's only whole copy.
                    if (relocating ? SamePath(links.ReadLink(home), source) : links.ReadLink(home) is null && Directory.Exists(home))
                    {
                        DeleteFolder(destination);
                        logger.Warning(Module, $"{game.Name} was not moved: the administrator step did not finish. Nothing was changed.");
                    }
                    else
                    {
                        logger.Warning(Module, $"The administrator step for {game.Name} stopped partway; its checked copy is kept at {destination}.");
                    }

                    return false;
                }
            }
            else if (relocating)
            {
                Relink(home, source, destination);
            }
            else if (PutLinkInPlace(home, destination, aside) is { } held)
            {
                DeleteFolder(destination);
                await BlockAsync(game, held).ConfigureAwait(false);
                return false;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // Every step above undoes its own part before it throws, so home is as it was.
            DeleteFolder(destination);
            return Failed(game, exception);
        }
        finally
        {
            status.ReportMove(null);
        }

        RemoveOriginal(relocating ? source : aside);
        await manifest.UpdateAsync(home, entry =>
        {
            entry.Status = GameStatus.Stored;
            entry.StoredDriveKey = target.DriveKey;
            entry.SizeDistribution = SizeDistribution.WholeOn(target.DriveKey, bytes);
            entry.Blocked = null;
        }, CancellationToken.None).ConfigureAwait(false);
        status.AddWork(files, bytes, 0, 0);
        logger.Info(Module, $"{game.Name} is stored on {target.DriveKey} ({SizeDistribution.Humanize(bytes)}).");
        return true;
    }

    /// <summary>Brings a stored game home; true when it is home.</summary>
    public async Task<bool> BringHomeAsync(ManifestGameEntry game, CancellationToken cancellationToken)
    {
        if (game.Status != GameStatus.Stored)
        {
            return true;
        }

        var home = game.VirtualPath;
        var stored = links.ReadLink(home);
        if (stored is null)
        {
            logger.Warning(Module, $"{game.Name} is recorded as stored, but {home} is no link; it was left as it is.");
            return false;
        }

        var parent = Path.GetDirectoryName(home)!;
        if (!access.CanCreateEntriesIn(parent))
        {
            logger.Warning(Module, $"ValdeRio may not create folders in {parent}, so {game.Name} stays where it is.");
            return false;
        }

        var (files, bytes) = Measure(stored);
        var homeKey = DriveRules.NormalizeDriveKey(home);
        var room = new DriveInfo(parent).AvailableFreeSpace;
        if (bytes > room)
        {
            logger.Warning(Module, $"{game.Name} needs {SizeDistribution.Humanize(bytes)} on {homeKey}, which has {SizeDistribution.Humanize(room)} free; it stays stored.");
            return false;
        }

        // Copied beside the link, since the link holds the game's own name until the copy is checked.
        var incoming = home + ".valderio-new";
        if (Directory.Exists(incoming))
        {
            logger.Warning(Module, $"{incoming} already exists, so {game.Name} was not brought home.");
            return false;
        }

        try
        {
            await CopyAsync(stored, incoming, files, bytes, new MoveProgress(MoveKind.PromoteToHome, home, homeKey, 0), cancellationToken).ConfigureAwait(false);
            links.RemoveLink(home);
            try
            {
                Directory.Move(incoming, home);
            }
            catch
            {
                links.CreateLink(home, stored);
                throw;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            DeleteFolder(incoming);
            return Failed(game, exception);
        }
        finally
        {
            status.ReportMove(null);
        }

        RemoveOriginal(stored);
        await manifest.UpdateAsync(home, entry =>
        {
            entry.Status = GameStatus.Managed;
            entry.StoredDriveKey = null;
            entry.SizeDistribution = SizeDistribution.WholeOn(homeKey, bytes);
            entry.Blocked = null;
        }, CancellationToken.None).ConfigureAwait(false);
        status.AddWork(0, 0, files, bytes);
        logger.Info(Module, $"{game.Name} is home on {homeKey} ({SizeDistribution.Humanize(bytes)}).");
        return true;
    }

    /// <summary>
    /// Copies the folder whole, cancellable between blocks, then checks the copy's file count and
    /// bytes. Progress is by bytes copied.
    /// </summary>
    private async Task CopyAsync(string source, string destination, int files, long bytes, MoveProgress move, CancellationToken cancellationToken)
    {
        status.ReportMove(move);
        Directory.CreateDirectory(destination);
        foreach (var folder in Directory.EnumerateDirectories(source, "*", Everything))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, folder)));
        }

        var buffer = new byte[1 << 20];
        var copied = 0L;
        var shown = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", Everything))
        {
            await using var input = File.OpenRead(file);
            await using var output = File.Create(Path.Combine(destination, Path.GetRelativePath(source, file)));
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
                var percent = (int)(copied * 100 / Math.Max(bytes, 1));
                if (percent > shown)
                {
                    shown = percent;
                    status.ReportMove(move with { Percent = percent });
                }
            }
        }

        if (Measure(destination) != (files, bytes))
        {
            throw new IOException($"The copy in {destination} does not match the original, so it was removed.");
        }

        // The last safe point: the steps after it are short and finish or undo themselves.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Renames the original aside and puts the link in its place; null when done, else why the original could not be moved.</summary>
    private string? PutLinkInPlace(string home, string destination, string aside)
    {
        try
        {
            Directory.Move(home, aside);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return launchers.HoldOn(home) is { } hold
                ? $"{hold.Description} keeps its folder open."
                : $"Its folder could not be renamed: {exception.Message}";
        }

        try
        {
            links.CreateLink(home, destination);
        }
        catch
        {
            Directory.Move(aside, home);
            throw;
        }

        return null;
    }

    /// <summary>Points the link at home to the new copy; the old link comes back when that fails.</summary>
    private void Relink(string home, string source, string destination)
    {
        links.RemoveLink(home);
        try
        {
            links.CreateLink(home, destination);
        }
        catch
        {
            links.CreateLink(home, source);
            throw;
        }
    }

    private async Task BlockAsync(ManifestGameEntry game, string reason)
    {
        logger.Warning(Module, $"{game.Name} cannot be moved: {reason}");
        await manifest.UpdateAsync(game.VirtualPath, entry => entry.Blocked = reason, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>After a rollback: a cancel goes on to the caller, a failure is logged and answered with false.</summary>
    private bool Failed(ManifestGameEntry game, Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            logger.Info(Module, $"Moving {game.Name} was cancelled; nothing was left half-done.");
            ExceptionDispatchInfo.Throw(exception);
        }

        logger.Error(Module, $"{game.Name} could not be moved and is where it was.", exception);
        return false;
    }

    /// <summary>The game is already in its new place here, so a folder that will not go is only reported.</summary>
    private void RemoveOriginal(string folder)
    {
        try
        {
            DeleteFolder(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning(Module, $"The old copy in {folder} could not be removed: {exception.Message}");
        }
    }

    /// <summary>Read-only files (common in games) would otherwise stop the delete on Windows.</summary>
    internal static void DeleteFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(folder, "*", Everything))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(folder, recursive: true);
    }

    private static (int Files, long Bytes) Measure(string folder)
    {
        var files = Directory.EnumerateFiles(folder, "*", Everything).Select(file => new FileInfo(file).Length).ToList();
        return (files.Count, files.Sum());
    }

    private static bool SamePath(string? left, string right) =>
        left is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
