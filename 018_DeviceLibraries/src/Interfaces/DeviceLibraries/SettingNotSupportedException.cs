namespace LensControlService.DeviceLibraries;

/// <summary>
/// The device does not have the setting that was asked for.
/// </summary>
public sealed class SettingNotSupportedException(string settingName)
    : Exception($"The device does not support the setting {settingName}")
{
    public string SettingName { get; } = settingName;
}
