using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The registered softphones and whether each is enabled, for the call-control clients.
/// </summary>
public record SoftphonesRegistered : JsonMessage
{
    public List<SoftphonesRegisteredEntry> Softphones { get; init; } = [];
}
