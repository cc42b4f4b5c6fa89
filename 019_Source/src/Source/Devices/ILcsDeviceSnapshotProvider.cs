/*
 * Exposes the known devices as a read-only list of LcsDeviceDescriptor.
 */
using System.Collections.Generic;

namespace CallControl.Devices
{
    public interface ILcsDeviceSnapshotProvider
    {
        IReadOnlyList<LcsDeviceDescriptor> GetDevices();
    }
}
