/*
 * Declares the two device-selection requests: a specific device chosen for a plugin, or the
 * plugin's default device.
 */
using System;
using CallControl.Softphones;

namespace CallControl.ActiveDevices;

public interface ISoftphoneDeviceActivator
{
    void SetDefaultActiveDeviceRequested(Guid pluginGuid);
    void SetActiveDeviceRequested(Guid pluginGuid, SoftphoneActiveDeviceInfo deviceInfo);
}
