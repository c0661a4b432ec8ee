/*
 * Decides whether paid features are unlocked by checking a stored signed token offline and caching
 * the resulting snapshot. GetInfo evaluates lazily under a lock, so the store is read only on the
 * first call or after deactivation has cleared the cache. Activation normalizes the key, asks the
 * server, and checks the signature and hardware before saving. It then re-evaluates, so the expiry
 * and tier rules apply just as they do at startup. Deactivation clears local state even when the
 * server refuses.
 */
namespace ValdeRio.Licensing;

/// <inheritdoc cref="ILicenseManager"/>
public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseStore _store;
    private readonly IHardwareIdProvider _hardware;
    private readonly ILicenseServerClient _server;
    private readonly LicenseTokenVerifier _verifier;
    private readonly LicenseOptions _options;
    /// <summary>
    /// Null means not yet evaluated or cleared by deactivation; it is only ever replaced whole
    /// while holding _gate.
    /// </summary>
    private LicenseInfo? _cached;
    private readonly object _gate = new();

    public LicenseManager(
        ILicenseStore store,
        IHardwareIdProvider hardware,
        ILicenseServerClient server,
        LicenseTokenVerifier verifier,
        LicenseOptions? options = null)
    {
        _store = store;
        _hardware = hardware;
        _server = server;
        _verifier = verifier;
        _options = options ?? new LicenseOptions();
    }

    public bool IsLicensed() => GetInfo().IsLicensed;

    public LicenseInfo GetInfo()
    {
        lock (_gate)
            return _cached ??= Evaluate(_store.Load());
    }

    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        var normalized = LicenseKeyFormat.Normalize(key);
        if (normalized is null)
        {
            return new ActivationResult(
                false, "invalid_format",
                "That does not look like a ValdeRio key. Keys look like GH-XXXXX-XXXXX-XXXXX-XXXXX.",
                GetInfo());
        }

        var hardwareId = _hardware.GetHardwareId();
        var response = await _server.ActivateAsync(normalized, hardwareId, cancellationToken).ConfigureAwait(false);

        // A success with no token counts as failure, and a missing error or message falls back to
        // generic text.
        if (!response.Ok || response.Token is null)
            return new ActivationResult(false, response.Error ?? "server_error",
                response.Message ?? "Activation failed.", GetInfo());

        // Verify before trusting: the token came off the network, and "the server said so" is
        // not good enough to unlock paid features.
        var token = response.Token;
        if (!_verifier.Verify(token))
        {
            return new ActivationResult(false, "bad_signature",
                "The license server's answer did not verify. Update ValdeRio and try again.", GetInfo());
        }

        // Compares against the id that was sent rather than a fresh read, so the token must belong
        // to the machine that asked.
        if (!string.Equals(token.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationResult(false, "hardware_mismatch",
                "The license server issued the token to a different machine.", GetInfo());
        }

        // Saved before evaluation, so a token that verifies but has already expired is still
        // stored; the result then reports invalid_token with the Expired message.
        _store.Save(token);
        lock (_gate)
            _cached = Evaluate(token);

        var info = GetInfo();
        return new ActivationResult(info.IsLicensed, info.IsLicensed ? null : "invalid_token", info.Message, info);
    }

    public async Task<bool> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var token = _store.Load();
        // With no stored token there is no seat to free, so freed is true; otherwise the server's
        // answer decides, and an exception from it skips the clearing below.
        var freed = token is null
            || await _server.DeactivateAsync(token.LicenseKey, _hardware.GetHardwareId(), cancellationToken)
                .ConfigureAwait(false);

        // Runs even when the server returned false, so the local license is dropped either way.
        _store.Clear();
        lock (_gate)
            _cached = null;
        return freed;
    }

    /// <summary>
    /// Storefront first, then an absent license, then the stored token checked offline:
    /// signature, hardware and expiry.
    /// </summary>
    private LicenseInfo Evaluate(LicenseToken? token)
    {
        // Storefront licensing overrides any stored token and grants Core and Cloud with no key or
        // expiry.
        if (_options.LicensedByStorefront)
            return new LicenseInfo(LicenseStatus.Storefront, LicenseTier.Core | LicenseTier.Cloud, null, null,
                "Licensed through the store this copy came from.");

        if (token is null)
            return new LicenseInfo(LicenseStatus.Unlicensed, LicenseTier.None, null, null,
                "No license on this machine. Enter your key to activate.");

        var masked = Mask(token.LicenseKey);

        if (!_verifier.Verify(token))
            return new LicenseInfo(LicenseStatus.Tampered, LicenseTier.None, masked, token.ExpiresUtc,
                "The stored license does not verify. Activate again.");

        if (!string.Equals(token.HardwareId, _hardware.GetHardwareId(), StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseInfo(LicenseStatus.HardwareMismatch, LicenseTier.None, masked, token.ExpiresUtc,
                "This machine has changed since the license was activated. Activate again.");
        }

        // Expired only once now passes expiry plus skew: with a 10-minute skew, a token expiring
        // at 12:00 is still valid at 12:09.
        if (token.ExpiresUtc is { } expires && expires + _options.ClockSkew < DateTimeOffset.UtcNow)
        {
            return new LicenseInfo(LicenseStatus.Expired, LicenseTier.None, masked, expires,
                $"The license expired on {expires.LocalDateTime:d}.");
        }

        var until = token.ExpiresUtc is { } e ? $", until {e.LocalDateTime:d}" : string.Empty;
        return new LicenseInfo(LicenseStatus.Valid, token.Tier, masked, token.ExpiresUtc,
            $"Standard license, active on this PC{until}.");
    }

    /// <summary>Shows the first and last groups so a support screenshot still identifies the seat.</summary>
    private static string Mask(string key)
    {
        var parts = key.Split('-');
        // For example, "GH-AAAAA-BBBBB-CCCCC-DDDDD" becomes "GH-*****-*****-*****-DDDDD", and a
        // key with no dash becomes "****".
        return parts.Length < 2 ? "****" : string.Join('-', parts.Take(parts.Length - 1).Select((p, i) => i == 0 ? p : "*****")) + "-" + parts[^1];
    }
}
