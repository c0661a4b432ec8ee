using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

public interface ISteamLibraryLocator
{
    Task<IReadOnlyList<SteamLibrary>> DetectAsync(CancellationToken cancellationToken = default);

    /// <summary>The library Steam installs new games into.</summary>
    Task<SteamLibrary?> FindDefaultLibraryAsync(IReadOnlyList<SteamLibrary> libraries, CancellationToken cancellationToken);

    /// <summary>The library at a folder the person picked, or null when it has no steamapps folder.</summary>
    SteamLibrary? Describe(string path);
}
