/*
 * Holds all settings read from one device, in an immutable list that is empty by default.
 */
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device's settings.
/// </summary>
public record DeviceSettings : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}
