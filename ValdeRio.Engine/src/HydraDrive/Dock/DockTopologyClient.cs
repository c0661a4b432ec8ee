using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdeRio.Engine.HydraDrive.Dock;

/// <summary>Reads the dock's topology from its controller: one JSON document at the controller's address.</summary>
public sealed class DockTopologyClient(HttpClient http)
{
    // The controller writes names in camelCase and enum values as words ("extender", "good").
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A controller that hangs is reported as not answering after a few seconds, not after HttpClient's 100.</summary>
    public DockTopologyClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
    {
    }

    public async Task<DockTopology> ReadAsync(Uri controller, CancellationToken cancellationToken) =>
        await http.GetFromJsonAsync<DockTopology>(controller, Json, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidDataException($"The dock controller at {controller} sent an empty document.");
}
