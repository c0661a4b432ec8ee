using Xunit;
using ValdeRio.UI.Services;

namespace ValdeRio.Tests;

/// <summary>Runs through the release notes the program ships (ReleaseNotes.md, embedded here too).</summary>
public class WhatsNewTests
{
    [Fact]
    public void ForVersion_FindsTheProgramsOwnReleaseByItsFourPartVersion()
    {
        var notes = Assert.Single(WhatsNew.ForVersion(new Version(1, 0, 0, 0)));
        Assert.Equal("1.0.0", notes.Version.ToString());
        Assert.False(string.IsNullOrWhiteSpace(notes.Body));
        Assert.DoesNotContain("##", notes.Body);
    }

    [Theory]
    [InlineData("0.9.0", "1.0.0.0", "1.0.0")] // the remembered three-part version against the assembly's four
    [InlineData("0.9", "1.0", "1.0.0")]
    [InlineData("1.0.0", "1.0.0.0", "")]      // already seen
    [InlineData("0.1.0", "0.9.9", "")]        // newer than the running program
    public void Unseen_TakesReleasesAfterTheSeenOneUpToTheCurrent(string seen, string current, string expected)
    {
        var unseen = WhatsNew.Unseen(Version.Parse(seen), Version.Parse(current));
        Assert.Equal(expected, string.Join(",", unseen.Select(notes => notes.Version.ToString())));
    }
}
