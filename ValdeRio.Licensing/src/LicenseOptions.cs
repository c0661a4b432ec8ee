namespace ValdeRio.Licensing;

/// <summary>Tunables for <see cref="LicenseManager"/>.</summary>
public sealed class LicenseOptions
{
    /// <summary>
    /// Grace for clock skew between client and server when checking token expiry. Without
    /// this, a system clock that is a few minutes fast makes a freshly issued token look
    /// already expired.
    /// </summary>
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>True when this copy is licensed by the store it came from, which needs no key.</summary>
    public bool LicensedByStorefront { get; init; }
}
