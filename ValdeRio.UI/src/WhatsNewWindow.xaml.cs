using System.Windows;
using ValdeRio.UI.Services;

namespace ValdeRio.UI;

/// <summary>One release's notes, already cleaned of markdown characters the window does not render.</summary>
public sealed record ReleaseCard(string Heading, IReadOnlyList<string> Paragraphs);

/// <summary>
/// Shows what changed across every release since the last one this machine ran, newest first,
/// so when more than one update passed in a row the person sees all of it in one place.
/// </summary>
public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow(IReadOnlyList<ReleaseNotes> releases)
    {
        InitializeComponent();
        WindowTheme.Apply(this);

        // ToString(3) shows major.minor.build, so the version needs at least three components or
        // it throws.
        Releases = releases.Select(release => new ReleaseCard($"Version {release.Version.ToString(3)}", Paragraphs(release.Body))).ToList();
        // The headline and subtitle assume at least one release; an empty list would read "across
        // 0 updates".
        Headline = releases.Count == 1 ? "What's new in ValdeRio" : $"What's new across {releases.Count} updates";
        Subtitle = releases.Count == 1
            ? "Everything below arrived in this update."
            : "You were a few versions behind, so here is all of it, newest first.";
        DataContext = this;
    }

    public IReadOnlyList<ReleaseCard> Releases { get; }
    public string Headline { get; }
    public string Subtitle { get; }

    /// <summary>A blank line separates paragraphs; any other break is whitespace the notes wrote by hand.</summary>
    private static IReadOnlyList<string> Paragraphs(string body)
    {
        List<string> paragraphs = [];
        // Normalise CRLF before splitting, or notes written on Windows keep a stray '\r' in their paragraphs.
        foreach (var raw in body.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            // Joins the lines of one paragraph with single spaces, e.g. "Faster\n  moves" becomes
            // "Faster moves", then strips bold and code markers.
            var text = string.Join(' ', raw.Split('\n').Select(line => line.Trim()))
                .Replace("**", string.Empty)
                .Replace("`", string.Empty)
                .Trim();
            // Drops paragraphs that held only whitespace or markers, such as three blank lines in
            // a row.
            if (text.Length > 0)
            {
                paragraphs.Add(text);
            }
        }
        return paragraphs;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
