/*
 * Checks how the license tier maps to a user tier and to the feature gates. No token gives Free,
 * Core gives Paid, and Core with Cloud gives Subscription. The six other gates open for Paid and
 * Subscription, and cloud features open only for Subscription.
 */
using ValdeRio.Licensing;
using Xunit;

namespace ValdeRio.Tests;

public class LicenseServiceTests
{
    private static readonly TestSigner Signer = new();

    [Theory]
    [InlineData(LicenseTier.None, UserTier.Free)]
    [InlineData(LicenseTier.Core, UserTier.Paid)]
    [InlineData(LicenseTier.Core | LicenseTier.Cloud, UserTier.Subscription)]
    public void The_tier_opens_its_gates(LicenseTier tier, UserTier expected)
    {
        // A signed token for the tier is put straight into the store, and the server would answer
        // 500, so the tier is read from the stored token.
        var store = new MemoryLicenseStore { Token = tier == LicenseTier.None ? null : Signer.Sign(tier) };
        var service = new LicenseService(new LicenseManager(store, new FixedHardware(), StubHandler.Answering(500, "").Client(), Signer.Verifier));

        Assert.Equal(expected, service.GetUserTier());
        var paid = expected != UserTier.Free;
        Assert.Equal(
            [paid, paid, paid, paid, paid, paid, expected == UserTier.Subscription],
            new[]
            {
                service.AllowsMultiplePlatforms, service.AllowsMultiDriveOptimization, service.AllowsBackgroundAutomation,
                service.AllowsAutoOptimize, service.AllowsAutoRestore, service.AllowsColdStorage, service.AllowsCloudFeatures,
            });
    }
}
