using System;
using System.Text.Json.Serialization;

namespace ValdeRio.Licensing;

/// <summary>Licence tiers; combinable, as add-ons stack on the core licence.</summary>
[Flags]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseTier
{
    /// <summary>
    /// These are bit flags: Core|Cloud is 5, the number signed in the payload.
    /// </summary>
    None = 0,
    Core = 1,
    PlatformAddOns = 2,
    Cloud = 4,
}
