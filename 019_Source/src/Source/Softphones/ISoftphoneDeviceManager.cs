/*
 * Links plugins and SoftphoneDeviceActivator: its two events carry device requests in, and
 * DeviceActivated and DeviceDeactivated carry the outcomes back out.
 */
using CallControl.ActiveDevices;
using System;

namespace CallControl.Softphones;

public interface ISoftphoneDeviceManager
{
    event Action<Guid, SoftphoneActiveDeviceInfo> ActiveDeviceRequested;
    event Action<Guid> DefaultActiveDeviceRequested;

    bool DeviceActivated(SoftphoneActiveDeviceInfo device, Guid pluginGuid);
    void DeviceDeactivated(Guid pluginGuid);
}
