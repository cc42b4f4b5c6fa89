/*
 * Describes a device setting for JSON exchange; the base carries enum choices, string and bool
 * fields together, while three sealed subclasses each add a typed Value.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Utilities;

public class DeviceSetting
{
    /// <summary>
    /// Written and read as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceSettingType DeviceSettingType { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// Options for an enum-type setting; empty unless filled.
    /// </summary>
    public List<string> EnumValues { get; set; } = [];
    public string StringValue { get; set; } = "";
    public bool BoolValue { get; set; } = false;
}
public sealed class DeviceSettingBool : DeviceSetting
{
    public bool Value { get; set; }
}

public sealed class DeviceSettingEnum : DeviceSetting
{
    public string Value { get; set; } = "";
}

public sealed class DeviceSettingString : DeviceSetting
{
    public string Value { get; set; } = "";
}
