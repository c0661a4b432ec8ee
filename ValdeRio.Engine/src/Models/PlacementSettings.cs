namespace ValdeRio.Engine.Models;

/// <summary>How games are placed and how the background compactor behaves.</summary>
public sealed class PlacementSettings
{
    /// <summary>A game not played within this many days is cold.</summary>
    public int ColdAfterDays { get; set; } = 30;

    public bool CompactorEnabled { get; set; } = true;

    public bool CompressCold { get; set; }

    public bool MakeRoomByEvicting { get; set; } = true;

    public int IntervalHours { get; set; } = 24;

    public bool RunAtStartup { get; set; } = true;

    public OtherLibraryPolicy OtherLibraries { get; set; } = OtherLibraryPolicy.Ask;
}
