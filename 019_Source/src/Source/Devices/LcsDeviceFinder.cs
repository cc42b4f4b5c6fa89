/*
 * Declares the lookups SoftphoneDeviceActivator uses to match a selection to a device: by name, by
 * serial number, or the last connected device of a connection type. Failures come back as Result
 * errors.
 */
using CallControl.Utilities;
using LensControlService.LensServiceApi.Messages;
using CallControl.Softphones;

namespace CallControl.Devices
{
    public interface ILcsDeviceFinder
    {
        Result<LcsDeviceDescriptor, string> FindConnectedDeviceByName(string deviceName);
        Result<LcsDeviceDescriptor, string> FindLastConnectedDeviceByConnectionType(SupportedDeviceConnectionType connectionType);
        Result<LcsDeviceDescriptor, string> FindConnectedDeviceBySerialNumber(string serialNumber);
    }
}
