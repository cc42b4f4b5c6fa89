// Stand-in for the Windows configuration manager's device container IDs (004's WindowsDeviceContainerIdResolver) on
// Linux, which groups no devices into containers: no device has one, and audio devices are matched by name alone.
using CallControl.Devices;

namespace CallControl.CallControlApp.Linux;

public sealed class LinuxDeviceContainerIdResolver : IDeviceContainerIdResolver
{
    public Guid? TryResolveContainerId(LcsDeviceDescriptor lcsDevice) => null;
}
