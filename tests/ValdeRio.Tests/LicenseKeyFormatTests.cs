/*
 * Checks license key normalisation and generation. Typed keys in any case, with or without spaces,
 * dashes or the prefix, come out as one upper-case dashed form, and misshapen keys come out as
 * null. Every generated key must already be in that form.
 */
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicenseKeyFormatTests
{
    [Theory]
    [InlineData("GH-10ABC-DEFGH-JKMNP-QRST7", "GH-10ABC-DEFGH-JKMNP-QRST7")]
    [InlineData(" gh-10abc-defgh-jkmnp-qrst7 ", "GH-10ABC-DEFGH-JKMNP-QRST7")]
    [InlineData("GH10ABCDEFGHJKMNPQRST7", "GH-10ABC-DEFGH-JKMNP-QRST7")]
    [InlineData("10ABC DEFGH JKMNP QRST7", "GH-10ABC-DEFGH-JKMNP-QRST7")]
    [InlineData("GH-IOABC-DEFGH-JKMNP-QRST7", "GH-10ABC-DEFGH-JKMNP-QRST7")]
    [InlineData("GHABC-DEFGH-JKMNP-QRSTN", "GH-GHABC-DEFGH-JKMNP-QRSTN")]
    public void Typed_variants_normalise_to_one_form(string typed, string expected) =>
        Assert.Equal(expected, LicenseKeyFormat.Normalize(typed));

    /// <summary>
    /// QRST8 differs from the valid key only in its last character yet is refused, so more than the
    /// shape is checked. Keys one character short or long, and blank input, are refused as well.
    /// </summary>
    [Theory]
    [InlineData("GH-10ABC-DEFGH-JKMNP-QRST8")]
    [InlineData("GH-10ABC-DEFGH-JKMNP-QRST")]
    [InlineData("GH-10ABC-DEFGH-JKMNP-QRST77")]
    [InlineData("GH-10ABC-DEFGH-JKMNP-QRSU7")]
    [InlineData("  ")]
    public void Misshapen_keys_are_refused(string typed) => Assert.Null(LicenseKeyFormat.Normalize(typed));

    [Fact]
    public void Generated_keys_normalise_to_themselves()
    {
        for (var i = 0; i < 50; i++)
        {
            var key = LicenseKeyFormat.Generate();
            // Each of the fifty generated keys must come back unchanged from Normalize.
            Assert.Equal(key, LicenseKeyFormat.Normalize(key));
        }
    }
}
