using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The softphones a call-control client offers.
/// </summary>
public record RegisterSoftphones : JsonMessage
{
    public List<RegisterSoftphonesEntry> Softphones { get; init; } = [];
}
