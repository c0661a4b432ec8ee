/*
 * Checks two engine helpers against fixed examples: drive keys made from paths of many shapes, and
 * byte counts written as sizes a person can read. Each test passes its input straight to a static
 * helper and compares the result with the expected value.
 */
using System.Globalization;
using ValdeRio.Engine.Models;
using Xunit;

namespace ValdeRio.Tests;

public sealed class EngineModelTests
{
    /// <summary>
    /// Each row pairs a path with its expected key. A Windows path is cut to its drive letter and
    /// colon, upper-cased, so "e:/ValdeRio/" gives "E:". Blank or whitespace-only input gives an
    /// empty key, and "/" stays "/".
    /// </summary>
    [Theory]
    [InlineData("c:\\games\\x", "C:")]
    [InlineData("D:", "D:")]
    [InlineData("e:/ValdeRio/", "E:")]
    [InlineData("", "")]
    [InlineData("  ", "")]
    [InlineData("/", "/")]
    public void Drive_keys_are_made_the_same_way_from_every_shape(string path, string key) =>
        Assert.Equal(key, DriveRules.NormalizeDriveKey(path));

    [Fact]
    public void A_linux_path_keys_to_the_volume_holding_it()
    {
        // On a Unix machine the key is the mount point. A folder under the temp path must key the
        // same as the temp path, the key must be a prefix of that path, and DriveInfo must list a
        // drive with exactly that name.
        var temp = Path.GetTempPath();
        var key = DriveRules.NormalizeDriveKey(Path.Combine(temp, "Games", "Portal"));

        Assert.Equal(key, DriveRules.NormalizeDriveKey(temp));
        Assert.StartsWith(key, temp);
        Assert.Contains(DriveInfo.GetDrives(), drive => drive.Name == key);
    }

    /// <summary>
    /// Units step by 1024, and whole values drop the decimal. For example, 851,443,712 is 812 ×
    /// 1,048,576 and reads "812 MB", and 53,687,091,200 is exactly 50 × 1,073,741,824 and reads "50
    /// GB". A count under 1024, such as 1023, stays in bytes.
    /// </summary>
    [Theory]
    [InlineData(0L, "0 bytes")]
    [InlineData(1023L, "1023 bytes")]
    [InlineData(851_443_712L, "812 MB")]
    [InlineData(44_238_391_705L, "41.2 GB")]
    [InlineData(53_687_091_200L, "50 GB")]
    [InlineData(1_979_120_929_996L, "1.8 TB")]
    public void Sizes_read_as_a_person_reads_them(long bytes, string text)
    {
        // The size text follows the current culture, so the culture is pinned to invariant to get
        // a dot as the decimal separator in "41.2 GB".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(text, SizeDistribution.Humanize(bytes));
    }
}
