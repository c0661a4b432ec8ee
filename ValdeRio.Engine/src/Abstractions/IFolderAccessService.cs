namespace ValdeRio.Engine.Abstractions;

public interface IFolderAccessService
{
    /// <summary>Whether this process may create an entry in <paramref name="folder"/>.</summary>
    bool CanCreateEntriesIn(string folder);
}
