/*
 * Describes one detected device. The required members must be set in the object initializer;
 * FirmwareVersion and DeviceAddress default to empty, and DevicePath to null.
 */
namespace LensControlService.Devices.Device;

using DeviceLibraries;
using LensControlService.Utilities;

internal sealed class DeviceInfo
{
    public int Vid { get; set; }
    public int Pid { get; set; }
    public required DeviceConnection ConnectionType { get; set; }
    public required string SerialNumber { get; set; }
    public required DeviceType DeviceType { get; set; }
    public string FirmwareVersion { get; set; } = "";
    public string DeviceAddress { get; set; } = "";
    public string? DevicePath { get; set; }
}
