using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>
/// What the server says after an activation attempt. On success it returns the signed
/// token; on failure it returns a short reason code and a message.
/// </summary>
public sealed class ActivationResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// Null on failure; the manager treats a missing token as failure even when Ok is true.
    /// </summary>
    [JsonPropertyName("token")] public LicenseToken? Token { get; init; }

    /// <summary>Reason code when <see cref="Ok"/> is false.</summary>
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }

    /// <summary>
    /// Factory helpers keep Ok consistent with which fields are filled.
    /// </summary>
    public static ActivationResponse Success(LicenseToken token) =>
        new() { Ok = true, Token = token };

    public static ActivationResponse Failure(string error, string message) =>
        new() { Ok = false, Error = error, Message = message };
}
