using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A softphone's state in a call-control client.
/// </summary>
public record SoftphoneStatus : JsonMessage
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
}
