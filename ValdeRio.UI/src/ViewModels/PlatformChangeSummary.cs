namespace ValdeRio.UI.ViewModels
{
    /// <summary>What moving to the new platforms in <see cref="PlatformChangeSummary"/> would do to the games a user owns.</summary>
    /// <remarks>A record because a summary is an answer, not a thing that changes afterwards: the same comparison always renders the same words.</remarks>
    public sealed record PlatformChangeSummary(
        IReadOnlyList<string> SwitchedOff,
        IReadOnlyList<string> SwitchedOn,
        int GamesComingHome,
        long BytesComingHome)
    {
        /// <summary>Whether moving would change  -  or start watching  -  anything at all.</summary>
        /// <remarks>Moving between the same platforms changes nothing, and must not be offered as if it did.</remarks>
        public bool MovesAnything => GamesComingHome > 0 || SwitchedOn.Count > 0 || SwitchedOff.Count > 0;
    }
}
