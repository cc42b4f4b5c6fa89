/*
 * Holds five lowercase device-name string constants, two of which contain inner spaces.
 */
namespace LensControlService.Utilities;

public static class DeviceNameConstants
{
    public const string ValnenexString = "valnenex";
    public const string VFree60 = "vfree 60";
    public const string Vsurround8 = "vsurround 8";
    public const string Vfocus2 = "vfocus2";
    public const string V4320 = "v4320";
}
