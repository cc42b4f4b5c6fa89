using LensControlService.Utilities;
using System.Collections.Immutable;

namespace LensControlService.Events;

/// <summary>
/// The list of all known devices, attached and historical.
/// </summary>
public record DevicesEnumerated : IEvent
{
    public IImmutableList<DeviceData> DevicesProperties { get; init; } = ImmutableList<DeviceData>.Empty;
}
