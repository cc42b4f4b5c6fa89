/*
 * Matches an LcsDeviceDescriptor, or a container Guid, to a system audio device, with an error
 * string on failure. It raises an event when the system list updates.
 */
using System;
using CallControl.Utilities;

namespace CallControl.Devices;

public interface ISystemAudioDeviceFinder
{
    event Action SystemAudioDeviceListUpdated;

    Result<ISystemAudioDevice, string> FindMatchingSystemDevice(LcsDeviceDescriptor lcsDevice);
    Result<ISystemAudioDevice, string> FindMatchingSystemDeviceByContainerId(Guid containerId);
}
