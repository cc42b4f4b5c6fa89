/*
 * Raises attach and detach events, with detach carrying only an id string, and returns the capture
 * device list on demand.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Devices
{
    public interface ISystemAudioDeviceWatcher
    {
        event Action<ISystemAudioDevice> DeviceAttached;
        event Action<string> DeviceDetached;

        ICollection<ISystemAudioDevice> GetCaptureDeviceList();
    }
}
