namespace ValdeRio.Licensing;

/// <summary>
/// A snapshot of the current license, cheap to hand to the UI. Immutable on purpose: the
/// manager caches one and replaces it wholesale, so a caller can never observe a
/// half-updated value.
/// </summary>
public sealed record LicenseInfo(
    LicenseStatus Status,
    LicenseTier Tier,
    string? LicenseKey,
    DateTimeOffset? ExpiresUtc,
    string Message)
{
    /// <summary>True when the status is one that should unlock paid functionality.</summary>
    public bool IsLicensed => Status is LicenseStatus.Valid or LicenseStatus.Storefront;

    /// <summary>True when the license includes all bits of the given tier.</summary>
    public bool Has(LicenseTier tier) => IsLicensed && (Tier & tier) == tier;
}
