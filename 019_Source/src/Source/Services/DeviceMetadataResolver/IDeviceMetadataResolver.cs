/*
 * Resolves metadata for a plugin and device. SoftphoneDeviceActivator treats a failed result as an
 * activation failure.
 */
using System;
using CallControl.Devices;
using CallControl.Utilities;

namespace CallControl.Services.DeviceMetadataResolver
{
    public interface IDeviceMetadataResolver
    {
        Result<string> ResolveMetadata(Guid pluginId, LcsDeviceDescriptor lcsDeviceDesc);
    }
}
