/*
 * Pairs an other-library policy with a display label; ToString returns just the label.
 */
using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

public sealed record OtherLibraryOption(OtherLibraryPolicy Policy, string Label)
{
    public override string ToString() => Label;
}
