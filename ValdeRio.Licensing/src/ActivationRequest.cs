using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>Sent by ValdeRio to the license server when the user types a key.</summary>
public sealed class ActivationRequest
{
    /// <summary>
    /// Must be the normalized GH-grouped form; the server sees the key exactly as written here.
    /// </summary>
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; init; } = string.Empty;
    [JsonPropertyName("hardwareId")] public string HardwareId { get; init; } = string.Empty;

    /// <summary>
    /// Optional; null is sent when the caller does not supply a version.
    /// </summary>
    [JsonPropertyName("appVersion")] public string? AppVersion { get; init; }
}
