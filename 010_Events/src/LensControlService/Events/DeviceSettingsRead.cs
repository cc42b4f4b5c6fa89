/*
 * Event record carrying three identifier strings for a device and an immutable list of Setting
 * values.
 */
using System.Collections.Immutable;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

public record DeviceSettingsRead : IEvent
{
    public string DeviceId { get; init; }
    public string SerialNumber { get; init; }
    public string LensDeviceId { get; init; }
    public IImmutableList<Setting> Settings { get; init; }

    /// <summary>
    /// The strings start empty and Settings starts as an empty list, so consumers get no nulls
    /// unless an initializer assigns them.
    /// </summary>
    public DeviceSettingsRead()
    {
        this.DeviceId = "";
        this.SerialNumber = "";
        this.LensDeviceId = "";

        this.Settings = ImmutableList.Create<Setting>();
    }
}
