/*
 * Carries the outcome of a device-managed firmware update: state, success and version.
 */
namespace LensControlService.Devices.Device;

using LensControlService.Utilities;

public sealed class DeviceManagedDFUStatus 
{
    public DeviceDFUState State { get; set; } = DeviceDFUState.NotInstalled;
    public bool Success { get; init; }
    public string Version { get; init; } = "";
}
