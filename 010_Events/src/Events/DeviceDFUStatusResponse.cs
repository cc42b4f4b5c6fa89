using LensControlService.Utilities;
using System.Collections.Immutable;

namespace LensControlService.Events;

/// <summary>
/// Whether a device may take a firmware update now, and why not.
/// </summary>
public record DeviceDFUStatusResponse : IEvent
{
    public string DeviceId { get; init; } = "";
    public string Version { get; init; } = "";
    public string ReleaseNoteUrl { get; init; } = "";
    public IImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}
