/*
 * Wraps the licence server's four endpoints in HTTP calls and turns every failure except
 * cancellation into an ordinary return value. Activation and validation report transport errors as
 * status "network" and anything else, such as unreadable JSON, as "server_error". Deactivation
 * reduces to a bool, and the itch.io claim returns a message for display. The methods share only
 * the injected HttpClient, whose relative paths resolve against its BaseAddress, and the optional
 * app version that is sent with activation.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRio.Licensing;

/// <summary>
/// HTTP client for the ValdeRio licence server (<c>tools/licence</c>). It answers like everything
/// else here: falling over is a <em>finding</em>, never an exception — a slow or deaf server must
/// not be able to brick licence checks.
/// </summary>
public sealed class LicenseServerClient : ILicenseServerClient
{
    private readonly HttpClient _http;
    private readonly string? _appVersion;

    /// <summary>
    /// <paramref name="http"/>'s <c>BaseAddress</c> must be the licence server.
    /// </summary>
    public LicenseServerClient(HttpClient http, string? appVersion = null)
    {
        _http = http;
        _appVersion = appVersion;
    }

    /// <exception cref="OperationCanceledException">Cancelled — the caller decides what that means, which is never "grant the licence".</exception>
    public async Task<ActivationResponse> ActivateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/license/activate", new ActivationRequest
            {
                LicenseKey = licenseKey,
                HardwareId = hardwareId,
                AppVersion = _appVersion,
            }, cancellationToken).ConfigureAwait(false);

            // The body is read whatever the status code, so an error status that carries a JSON
            // ActivationResponse is passed through as the server wrote it. Only a body that
            // deserialises to null becomes the generic failure, for example "answered with 500 and
            // no details"; an empty or non-JSON body throws and ends at the server_error catch.
            var body = await response.Content.ReadFromJsonAsync<ActivationResponse>(cancellationToken).ConfigureAwait(false);
            return body ?? ActivationResponse.Failure("server_error", $"The license server answered with {(int)response.StatusCode} and no details.");
        }
        catch (OperationCanceledException)
        {
            // Must come before the general catch below, which would otherwise swallow
            // cancellation. HttpClient reports its own timeout as TaskCanceledException, so a
            // timeout also leaves as an exception.
            throw;
        }
        catch (HttpRequestException ex)
        {
            return ActivationResponse.Failure("network", "The license server could not be reached: " + ex.Message);
        }
        catch (System.Exception ex)
        {
            return ActivationResponse.Failure("server_error", "The license server gave an unexpected answer: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<ValidationResponse> ValidateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Both values are URL-encoded so that characters such as & or = in a key cannot split
            // the query string. The hardwareId parameter is left off entirely when it is null.
            var url = "api/license/validate?key=" + WebUtility.UrlEncode(licenseKey)
                      + (hardwareId is null ? string.Empty : "&hardwareId=" + WebUtility.UrlEncode(hardwareId));
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // Unlike activation, a non-success status ends here without the body being read.
            if (!response.IsSuccessStatusCode)
            {
                return new ValidationResponse { Ok = false, Status = "server_error" };
            }

            var body = await response.Content.ReadFromJsonAsync<ValidationResponse>(cancellationToken).ConfigureAwait(false);
            return body ?? new ValidationResponse { Ok = false, Status = "server_error" };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            return new ValidationResponse { Ok = false, Status = "network" };
        }
        catch (System.Exception)
        {
            return new ValidationResponse { Ok = false, Status = "server_error" };
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeactivateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/license/deactivate", new DeactivationRequest
            {
                LicenseKey = licenseKey,
                HardwareId = hardwareId,
            }, cancellationToken).ConfigureAwait(false);
            // Only the status code decides the result; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string> ClaimItchAsync(string email, CancellationToken cancellationToken = default)
    {
        const string Neutral = "If that address bought ValdeRio on itch.io, the key is on its way.";
        try
        {
            using var response = await _http.PostAsJsonAsync("api/license/claim/itch", new ItchClaimRequest { Email = email }, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadFromJsonAsync<ItchClaimResponse>(cancellationToken).ConfigureAwait(false);
            // A missing or blank message falls back to the neutral text, so an empty answer reads
            // the same as a successful claim.
            return string.IsNullOrWhiteSpace(body?.Message) ? Neutral : body.Message;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Only a transport failure gets a distinct message, and it depends on the connection
            // rather than on the address submitted.
            return "The license server could not be reached: " + ex.Message;
        }
        catch (System.Exception)
        {
            // Neutral on the error path too — never let the response shape depend on whether the
            // address is on a buyers list (proxy/WAF error pages, HTML body, etc.).
            return Neutral;
        }
    }
}
