/*
 * The value kinds a device setting can hold: bool, enum, int or string.
 */
namespace LensControlService.Utilities;

public enum DeviceSettingType
{
    Bool,
    Enum,
    Int,
    String
}
