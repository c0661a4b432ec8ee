using ValdeRio.Licensing;

namespace ValdeRio.Engine.Platforms;

/// <summary>
/// The launchers ValdeRio can manage. Only Steam's adapter is built; the picker lists the others
/// as on the way and never asks for them.
/// </summary>
public sealed class PlatformAdapterFactory(SteamPlatformAdapter steam)
{
    public bool IsBuilt(GamePlatform platform) => platform == GamePlatform.Steam;

    public SteamPlatformAdapter GetAdapter(GamePlatform platform) =>
        IsBuilt(platform) ? steam : throw new NotSupportedException($"ValdeRio cannot manage {platform} yet.");
}
