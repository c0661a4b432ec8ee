namespace ValdeRio.Licensing;

/// <summary>
/// Coarse tier of the current user, as reported by <see cref="ILicenseService.GetUserTier"/>.
/// </summary>
public enum UserTier
{
    /// <summary>
    /// Coarse view only; feature checks go through the ILicenseService Allows members.
    /// </summary>
    Free,
    Paid,
    Subscription,
}
