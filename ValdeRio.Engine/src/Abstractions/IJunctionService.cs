namespace ValdeRio.Engine.Abstractions;

/// <summary>The links the mover leaves: a directory junction on Windows, a symbolic link elsewhere.</summary>
public interface IJunctionService
{
    /// <summary>Tries a probe link in <paramref name="folder"/> and removes it.</summary>
    bool CanCreateLinks(string folder);

    /// <summary>Why links cannot be made in <paramref name="folder"/>, in words.</summary>
    string LinkProblem(string folder);

    void CreateLink(string linkPath, string targetPath);

    /// <summary>The folder a link points at, or null when <paramref name="path"/> is no link.</summary>
    string? ReadLink(string path);

    /// <summary>Removes the link itself, never what it points at.</summary>
    void RemoveLink(string linkPath);
}
