using ValdeRio.Engine.Abstractions;

namespace ValdeRio.Engine;

/// <summary>
/// Answers by trying: a folder's permissions can be read in many ways, but only creating an
/// entry tells what Windows will allow this process.
/// </summary>
public sealed class FolderAccessService : IFolderAccessService
{
    public bool CanCreateEntriesIn(string folder)
    {
        // Creating the probe would otherwise create the missing folder itself.
        if (!Directory.Exists(folder))
        {
            return false;
        }

        var probe = Path.Combine(folder, $".valderio-access-probe-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(probe);
            Directory.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
