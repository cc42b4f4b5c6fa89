/*
 * Settings named by the Lens:DeviceIdOptions section: a retry maximum, an initial retry delay in
 * milliseconds and a cloud support data flag.
 */
namespace LensControlService.Devices.Configuration;

public sealed class LensDeviceIdOptions
{
    public const string OptionsSection = "Lens:DeviceIdOptions";

    public int LensDeviceIdRetryMax { get; set; }

    public int LensDeviceIdRetryInitialDelayMs { get; set; }

    public bool CloudSupportData { get; set; }
}
