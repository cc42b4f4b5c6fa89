using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The registered softphones, with their names and whether each is enabled.
/// </summary>
public record SoftphonesList : JsonMessage
{
    public List<SoftphonesListEntry> Softphones { get; init; } = [];
}
