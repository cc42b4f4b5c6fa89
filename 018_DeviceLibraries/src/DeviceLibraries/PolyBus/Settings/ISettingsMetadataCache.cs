using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// Keeps each device's settings metadata, and the values of the cacheable settings for a short time, so that the
/// device is asked as little as possible.
/// </summary>
public interface ISettingsMetadataCache
{
    Task<List<Setting>> GetSettingsWithMetadataAsync(string deviceId, bool includeValues, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);
    Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
    Task<BusListSettingsMetadata?> GetSettingMetadataAsync(string deviceId, string settingName, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);
    void ClearCache(string deviceId);
    Task<Setting?> GetOrFetchSettingValueAsync(string deviceId, string settingName, Func<CancellationToken, Task<Setting?>> fetchFunc, CancellationToken cancellationToken);
    void InvalidateSettingValue(string deviceId, string settingName);
    void UpdateSettingValue(string deviceId, string settingName, Setting newValue);
}
