namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// The settings whose values may be cached (configuration "DeviceSettings:CacheableSettings").
/// </summary>
public interface ISettingsRegistryCache
{
    bool IsSettingCacheable(string settingName);
    int Count { get; }
}
