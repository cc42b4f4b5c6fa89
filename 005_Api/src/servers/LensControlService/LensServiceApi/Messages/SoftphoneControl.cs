using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Enables or disables a softphone in the call-control clients.
/// </summary>
public record SoftphoneControl : JsonMessage
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; }
}
