/*
 * Checks that a signed token survives a JSON round trip. The tier is written as flag names, the
 * canonical payload rebuilt from the parsed token matches a fixed text, and the signature still
 * verifies. Malformed JSON gives null instead of an exception.
 */
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicenseTokenTests
{
    private static readonly TestSigner Signer = new();

    [Theory]
    [InlineData(false, "v1|K|H|5|2026-01-02T01:04:05.0000000+00:00|")]
    [InlineData(true, "v1|K|H|5|2026-01-02T01:04:05.0000000+00:00|2027-01-02T01:04:05.0000000+00:00")]
    public void Token_and_payload_survive_json(bool expires, string payload)
    {
        // Issued at 03:04:05 at +02:00, so the payload shows 01:04:05 in UTC. When there is no
        // expiry, the payload's last field is empty.
        var issued = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
        var token = Signer.Sign(new LicenseToken
        {
            LicenseKey = "K", HardwareId = "H", Tier = LicenseTier.Core | LicenseTier.Cloud,
            IssuedUtc = issued, ExpiresUtc = expires ? issued.AddYears(1) : null,
        });

        var json = token.ToJson();
        var back = LicenseToken.FromJson(json)!;

        Assert.Contains("\"tier\":\"Core, Cloud\"", json);
        Assert.Equal(payload, System.Text.Encoding.UTF8.GetString(back.CanonicalPayload()));
        Assert.True(Signer.Verifier.Verify(back));
        Assert.Null(LicenseToken.FromJson("{not json"));
    }
}
