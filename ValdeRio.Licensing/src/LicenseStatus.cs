namespace ValdeRio.Licensing;

/// <summary>State of the licence as last checked.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Values are explicit; keep them fixed wherever the numbers are stored.
    /// </summary>
    Unlicensed = 0,
    Valid = 1,
    Expired = 2,
    HardwareMismatch = 3,
    Tampered = 4,
    Storefront = 5,

    /// <summary>A development install; Settings hides the licence card for it. No check in this build sets it.</summary>
    Development = 6,
}
