namespace ValdeRio.Licensing;

/// <summary>
/// Persists the licence token between runs. The concrete store encrypts the blob at rest
/// (DPAPI, current user, entropy-wrapped) so a copied licence file is useless without the
/// account — and, because the token embeds the hardware ID, useless off-machine too.
///
/// Load failures are swallowed by the implementation and reported as <c>null</c>: a corrupt or
/// foreign blob must degrade to "unlicensed", never crash the app.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// Null means no usable licence: missing, unreadable, foreign or corrupt.
    /// </summary>
    LicenseToken? Load();

    void Save(LicenseToken token);

    /// <summary>
    /// Clearing an already empty store is not an error.
    /// </summary>
    void Clear();
}
