using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>
/// The payload the license server signs over, and the signature that sits next to it inside the
/// blob ValdeRio stores on disk.
///
/// The blob is machine-bound by design: a licence is tied to the hardware GUID the server saw at
/// activation. Copying another machine's licence file here is useless — the payload carries that
/// machine's hardware ID, and the RSA signature covers that payload.
/// </summary>
public sealed class LicenseToken
{
    /// <summary>
    /// Enums are written as names here, e.g. "Core, Cloud"; only the canonical payload uses the
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; init; } = string.Empty;

    [JsonPropertyName("hardwareId")]
    public string HardwareId { get; init; } = string.Empty;

    [JsonPropertyName("tier")]
    public LicenseTier Tier { get; init; }

    [JsonPropertyName("issuedUtc")]
    public DateTimeOffset IssuedUtc { get; init; }

    /// <summary>
    /// Null means no expiry: the field is left out of the JSON and is an empty last field in the
    /// canonical payload.
    /// </summary>
    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>
    /// Base64 RSA-SHA256 signature over <see cref="CanonicalPayload"/>, made by the server's
    /// signing key.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;

    /// <summary>Current payload format version; baked into the signed bytes so it can't be lied about later.</summary>
    public const int PayloadVersion = 1;

    /// <summary>
    /// The exact bytes the server signs and we verify — UTC timestamps, fixed field order, no JSON.
    /// Both sides must produce these bytes identically, or signatures break;
    /// change this only together with the server and a new <see cref="PayloadVersion"/>.
    /// </summary>
    public byte[] CanonicalPayload()
    {
        // Example: key K, hardware H, tier Core|Cloud and no expiry give "v1|K|H|5|<issued,
        // round-trip format>|".
        var text = string.Join('|',
            "v" + PayloadVersion,
            LicenseKey,
            HardwareId,
            ((int)Tier).ToString(System.Globalization.CultureInfo.InvariantCulture),
            IssuedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ExpiresUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Copy of this token carrying <paramref name="signature"/> — the server's half of signing.</summary>
    public LicenseToken WithSignature(string signature) => new()
    {
        LicenseKey = LicenseKey,
        HardwareId = HardwareId,
        Tier = Tier,
        IssuedUtc = IssuedUtc,
        ExpiresUtc = ExpiresUtc,
        Signature = signature,
    };

    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Returns null for malformed JSON or a literal "null"; other exceptions propagate to the
    /// caller.
    /// </summary>
    public static LicenseToken? FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseToken>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
