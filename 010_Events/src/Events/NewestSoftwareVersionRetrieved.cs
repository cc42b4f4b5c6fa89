using LensControlService.Utilities;
using System.Collections.Immutable;

namespace LensControlService.Events;

/// <summary>
/// The newest version of a software component, and what stands in the way of updating to it.
/// </summary>
public record NewestSoftwareVersionRetrieved : IEvent
{
    public string? CurrentVersion { get; init; }
    public string AvailableVersion { get; init; } = "";
    public string Component { get; init; } = "";
    public IImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}
