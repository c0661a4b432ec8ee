using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>Sent by ValdeRio to the license server when the user surrenders their seat.</summary>
public sealed class DeactivationRequest
{
    /// <summary>
    /// The key and hash must match the activation so the server frees that exact seat.
    /// </summary>
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; init; } = string.Empty;
    [JsonPropertyName("hardwareId")] public string HardwareId { get; init; } = string.Empty;
}
