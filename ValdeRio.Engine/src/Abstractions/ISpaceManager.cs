using ValdeRio.Engine.Models;

namespace ValdeRio.Engine.Abstractions;

public interface ISpaceManager
{
    /// <summary>The capacity report; reads sizes only, so it may be called on the UI thread.</summary>
    SpaceCapacity GetCapacity();
}
