using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A newer firmware for a device, and what stands in the way of installing it.
/// </summary>
public record DeviceDFUStatus : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string Version { get; init; } = "";
    public string ReleaseNoteUrl { get; init; } = "";
    public IImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}
