using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>
/// What the server says after an itch.io install identifies itself: whether the claim
/// succeeded and a message for the user.
/// </summary>
public sealed class ItchClaimResponse
{
    /// <summary>
    /// When Ok is false, Message still carries the text shown to the user.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;
}
