/*
 * Maps an LcsDeviceDescriptor to a container Guid; null means none was resolved.
 */
using System;

namespace CallControl.Devices;

public interface IDeviceContainerIdResolver
{
    Guid? TryResolveContainerId(LcsDeviceDescriptor lcsDevice);
}
