/*
 * Wraps a stored device record as an IDevice; Properties is a with-copy marked available and
 * detached, leaving the given record unchanged.
 */
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal sealed class HistoricalDevice : IDevice
{
    public string DeviceId { get; }
    public DeviceData Properties { get; }

    public HistoricalDevice(DeviceData deviceData)
    {
        DeviceId = deviceData.DeviceId;
        Properties = deviceData with { State = DeviceState.Available, Attached = false };
    }
}
