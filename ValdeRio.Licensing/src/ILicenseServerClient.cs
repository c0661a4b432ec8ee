using System.Threading;
using System.Threading.Tasks;

namespace ValdeRio.Licensing;

/// <summary>
/// Talks to the licence server: activation, validation, deactivation and storefront key claims.
/// </summary>
public interface ILicenseServerClient
{
    /// <summary>
    /// The shown implementation reports failures as results and lets only cancellation escape.
    /// </summary>
    Task<ActivationResponse> ActivateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default);

    Task<ValidationResponse> ValidateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default);

    Task<bool> DeactivateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a message to show the user, not a success flag.
    /// </summary>
    Task<string> ClaimItchAsync(string email, CancellationToken cancellationToken = default);
}
