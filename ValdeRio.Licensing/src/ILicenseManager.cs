using System.Threading;
using System.Threading.Tasks;

namespace ValdeRio.Licensing;

/// <summary>
/// Everything the UI asks when it wants to lock or unlock a piece of the app. Nothing in ValdeRio
/// reads a flag or a settings file to decide what the user may do — it asks this, and the answer
/// comes from a licence whose signature this build can check. Kept implementation-free:
/// no network half, no constructor requirements, so it sits easily behind a fake.
/// </summary>
public interface ILicenseManager
{
    /// <summary>True only while a <em>validated</em> licence of any tier is present.</summary>
    bool IsLicensed();

    /// <summary>
    /// Redeems a licence key: the server checks it, binds it to this machine's hardware ID, and
    /// returns a licence token that is only accepted if an offline check of its RSA signature passes
    /// on this build.
    /// </summary>
    /// <returns>An <see cref="ActivationResult"/>; failure carries a human-readable reason and never throws.</returns>
    Task<ActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Snapshot of the current licence.</summary>
    LicenseInfo GetInfo();

    /// <summary>Releases this machine's seat on the server and clears the stored licence.</summary>
    Task<bool> DeactivateAsync(CancellationToken cancellationToken = default);
}
