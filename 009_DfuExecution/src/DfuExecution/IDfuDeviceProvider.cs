/*
 * Contract for looking up known devices by id or all at once, and for scheduling DFU.
 */
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

public interface IDfuDeviceProvider
{
    DeviceData? GetDevice(string deviceId);
    IReadOnlyList<DeviceData> GetAllDevices();
    void ScheduleDfu(ScheduleDfuRequested request);
}
