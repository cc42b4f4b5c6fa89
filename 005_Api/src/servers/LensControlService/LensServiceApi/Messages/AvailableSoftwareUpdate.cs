using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The newest version of a software component, and what stands in the way of updating to it.
/// </summary>
public record AvailableSoftwareUpdate : JsonMessage
{
    public string AvailableVersion { get; init; } = "";
    public string Component { get; init; } = "";
    public IImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}
