using System.IO;
using System.Reflection;

namespace ValdeRio.UI.Services;

/// <summary>One release's notes: its version (three parts) and its text as written.</summary>
public sealed record ReleaseNotes(Version Version, string Body);

/// <summary>
/// The release notes that ship inside the program (ReleaseNotes.md, embedded), and which of them
/// this machine has not seen yet.
/// </summary>
public static class WhatsNew
{
    private const string ResourceName = "ValdeRio.ReleaseNotes.md";

    private static readonly Lazy<IReadOnlyList<ReleaseNotes>> All = new(Load);

    /// <summary>The program's own version, as the project sets it.</summary>
    public static Version? CurrentVersion => typeof(WhatsNew).Assembly.GetName().Version;

    public static IReadOnlyList<ReleaseNotes> ForVersion(Version version) =>
        All.Value.Where(notes => notes.Version == ThreeParts(version)).ToList();

    /// <summary>Releases newer than <paramref name="seen"/> up to <paramref name="current"/>, newest first.</summary>
    public static IReadOnlyList<ReleaseNotes> Unseen(Version seen, Version current) =>
        All.Value
            .Where(notes => notes.Version > ThreeParts(seen) && notes.Version <= ThreeParts(current))
            .OrderByDescending(notes => notes.Version)
            .ToList();

    // The assembly's version has four parts (1.0.0.0) and the remembered one three (1.0.0); as
    // Version compares them 1.0.0 < 1.0.0.0, so both sides are cut to three parts first.
    private static Version ThreeParts(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>Each "## version" heading starts a release; its text runs to the next heading.</summary>
    private static IReadOnlyList<ReleaseNotes> Load()
    {
        using var stream = typeof(WhatsNew).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The release notes ({ResourceName}) are not embedded.");
        using var reader = new StreamReader(stream);
        List<ReleaseNotes> releases = [];
        Version? version = null;
        List<string> body = [];
        foreach (var line in reader.ReadToEnd().Replace("\r\n", "\n").Split('\n').Append("## end"))
        {
            if (!line.StartsWith("## ", StringComparison.Ordinal))
            {
                body.Add(line);
                continue;
            }
            if (version is not null)
            {
                releases.Add(new ReleaseNotes(version, string.Join('\n', body).Trim()));
            }
            version = Version.TryParse(line[3..].Trim(), out var parsed) ? ThreeParts(parsed) : null;
            body.Clear();
        }
        return releases;
    }
}
