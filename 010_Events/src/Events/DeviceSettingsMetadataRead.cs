/*
 * Event record pairing a device with an immutable list of Setting metadata.
 */
using LensControlService.ValnenexDeviceApi;
using System.Collections.Immutable;

namespace LensControlService.Events;

public record DeviceSettingsMetadataRead : IEvent
{
    public string DeviceId { get; init; }
    public IImmutableList<Setting> SettingsMetadata { get; init; }
    /// <summary>
    /// SettingsMetadata is an empty list, not null, unless an initializer sets it.
    /// </summary>
    public DeviceSettingsMetadataRead()
    {
        DeviceId = "";
        SettingsMetadata = ImmutableList.Create<Setting>();
    }
}
