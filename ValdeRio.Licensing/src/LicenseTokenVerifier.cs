using System;
using System.Security.Cryptography;

namespace ValdeRio.Licensing;

/// <summary>
/// The client half of the licence scheme: verifies the server's RSA-SHA256 signature over a
/// <see cref="LicenseToken"/>'s canonical payload using the public key baked into the app.
/// </summary>
public sealed class LicenseTokenVerifier
{
    private readonly RSA _publicKey;

    public LicenseTokenVerifier(string publicKeyPem)
    {
        _publicKey = RSA.Create();
        // A malformed key throws here, so a bad key fails construction rather than each Verify.
        _publicKey.ImportFromPem(publicKeyPem);
    }

    /// <summary>
    /// True only if the signature is present, well-formed Base64, and was made over this exact
    /// payload by the matching private key. Any tampered field — tier, expiry, hardware ID —
    /// changes the canonical bytes and fails here.
    /// </summary>
    public bool Verify(LicenseToken token)
    {
        // Empty or whitespace signatures are rejected before any crypto runs.
        if (string.IsNullOrWhiteSpace(token.Signature))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(token.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // SHA-256 with PKCS#1 padding must match the server's signing. This checks only the
        // signature, never expiry or hardware ID against now.
        return _publicKey.VerifyData(token.CanonicalPayload(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Verifier over ValdeRio's production public key (<see cref="LicensePublicKey.Pem"/>).</summary>
    public static LicenseTokenVerifier Default { get; } = new(LicensePublicKey.Pem);
}
