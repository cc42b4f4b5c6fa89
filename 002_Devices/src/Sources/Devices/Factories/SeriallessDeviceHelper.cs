/*
 * Allows an id for a device without a serial only if its PID is listed and the listed firmware is
 * empty or equals the device's, e.g. PID 1888 needs 1001.
 */
namespace LensControlService.Devices.Device;

internal static class SeriallessDeviceHelper
{
    public static readonly Dictionary<int, string> PidFwVersionDictionary = new()
    {
        {44293, "" },
        {44292, "" },
        {1888, "1001" }
    };
    
    public static bool ShouldGenerateDeviceId(int pid, string? firmwareVersion)
    {
        return PidFwVersionDictionary.TryGetValue(pid, out string? fwValue) &&
                (string.IsNullOrWhiteSpace(fwValue) || fwValue == firmwareVersion);
    }
}
