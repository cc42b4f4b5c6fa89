/*
 * Answers whether a setting name appears in the configured CacheableSettings list, matching
 * without regard to case. A missing list means no setting is cacheable.
 */
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

public sealed class SettingsRegistryCache : ISettingsRegistryCache
{
    private readonly HashSet<string> cacheableSettings;

    public SettingsRegistryCache(IOptions<DeviceSettingsOptions> options)
    {
        string[] array = options.Value.CacheableSettings ?? [];
        // Because the comparer ignores case, duplicate names in the configuration collapse into
        // one entry, and Count reflects that.
        this.cacheableSettings = new(array, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsSettingCacheable(string settingName)
    {
        return cacheableSettings.Contains(settingName);
    }

    public int Count => cacheableSettings.Count;
}
