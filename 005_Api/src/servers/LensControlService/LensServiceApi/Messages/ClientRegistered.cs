using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The service's answer to a client's registration.
/// </summary>
public record ClientRegistered : JsonMessage
{
    public string ServiceProductName { get; init; } = "";
    public string ServiceVersion { get; init; } = "";
}
