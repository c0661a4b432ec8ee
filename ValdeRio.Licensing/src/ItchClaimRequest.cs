using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>
/// Sent by ValdeRio to claim a license for a copy installed from itch.io, identified by
/// the account email.
/// </summary>
public sealed class ItchClaimRequest
{
    /// <summary>
    /// The email is the only identifier sent for an itch.io claim.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
}
