using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>
/// The server's answer when a key is validated: whether it is valid, its tier and expiry,
/// the seat counts and a status word.
/// </summary>
public sealed class ValidationResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("valid")] public bool Valid { get; init; }
    /// <summary>
    /// Nullable fields stay null when the server omits them, such as for an invalid key.
    /// </summary>
    [JsonPropertyName("tier")] public LicenseTier? Tier { get; init; }
    [JsonPropertyName("expiresUtc")] public DateTimeOffset? ExpiresUtc { get; init; }
    /// <summary>
    /// Seats used so far, read with MaxActivations as used out of allowed.
    /// </summary>
    [JsonPropertyName("activations")] public int? Activations { get; init; }
    [JsonPropertyName("maxActivations")] public int? MaxActivations { get; init; }

    /// <summary>The license status as the server words it.</summary>
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
}
