using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The base of the data that the service reports to the cloud as the proxy agent of the devices attached to it.
/// </summary>
public record ProxyAgentData
{
    [JsonPropertyName("proxy_agent")]
    public string? ProxyAgent { get; init; }

    [JsonPropertyName("proxy_agent_id")]
    public string? ProxyAgentId { get; init; }

    [JsonPropertyName("proxy_agent_version")]
    public string? ProxyAgentVersion { get; init; }
}
