namespace ValdeRio.Licensing;

/// <summary>
/// The UI-facing adapter over <see cref="ILicenseManager"/>: feature gating in UI code reads
/// as "can this user do X" rather than as tier-bit arithmetic, so the tier-to-feature mapping
/// lives in exactly one place.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly ILicenseManager _license;

    public LicenseService(ILicenseManager license)
    {
        _license = license;
    }

    /// <summary>
    /// Maps the license onto the three-way upgrade model: no license is <see cref="UserTier.Free"/>,
    /// a license without Cloud is <see cref="UserTier.Paid"/>, and a license with Cloud is
    /// <see cref="UserTier.Subscription"/>.
    /// </summary>
    public UserTier GetUserTier()
    {
        // Each flag below calls GetInfo again, which reads the manager's cached snapshot.
        var info = _license.GetInfo();
        if (!info.IsLicensed)
            return UserTier.Free;
        return info.Has(LicenseTier.Cloud) ? UserTier.Subscription : UserTier.Paid;
    }

    // Every platform is open on every tier.
    public bool AllowsPlatform(GamePlatform platform) => true;

    /// <summary>
    /// Every non-free tier unlocks these; only Cloud separates Subscription.
    /// </summary>
    public bool AllowsMultiplePlatforms => GetUserTier() != UserTier.Free;

    public bool AllowsMultiDriveOptimization => GetUserTier() != UserTier.Free;

    public bool AllowsBackgroundAutomation => GetUserTier() != UserTier.Free;

    public bool AllowsAutoOptimize => GetUserTier() != UserTier.Free;

    public bool AllowsAutoRestore => GetUserTier() != UserTier.Free;

    public bool AllowsColdStorage => GetUserTier() != UserTier.Free;

    /// <summary>
    /// Only Subscription gets cloud features; Paid does not.
    /// </summary>
    public bool AllowsCloudFeatures => GetUserTier() == UserTier.Subscription;
}
