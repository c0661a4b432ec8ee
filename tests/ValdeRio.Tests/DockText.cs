namespace ValdeRio.UI.ViewModels;

/// <summary>
/// The one line of the dock view model's text helpers that Settings calls. That file needs WPF's
/// dispatcher, so the tests carry this line in its place.
/// </summary>
internal static class DockText
{
    public static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
