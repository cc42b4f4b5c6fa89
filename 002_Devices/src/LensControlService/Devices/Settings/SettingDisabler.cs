using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Disables the settings that must not be changed while a device has a given status, and marks them with that status.
/// </summary>
internal static class SettingDisabler
{
    /// <summary>
    /// The settings each device status disables. During a call: those whose change restarts the device or updates its firmware.
    /// </summary>
    private static readonly Dictionary<SettingStatus, string[]> disabledSettingsByStatus = new()
    {
        [SettingStatus.UserIsInCall | SettingStatus.Reduced] =
        [
            SettingsConstants.LanguageSelectionSettingName,
            SettingsConstants.FactoryResetSettingName,
            SettingsConstants.RestoreDefaultsSettingName,
            SettingsConstants.RebootDeviceSettingName,
            SettingsConstants.RestartDeviceSettingName
        ]
    };

    /// <summary>
    /// Disables <paramref name="setting"/> if one of the device's <paramref name="statuses"/> disables it.
    /// </summary>
    /// <returns>True when the setting was disabled.</returns>
    public static bool TryUpdateEnablementAndStatuses(Setting setting, HashSet<SettingStatus> statuses)
    {
        var disablingStatuses = disabledSettingsByStatus
            .Where(entry => statuses.Contains(entry.Key) && entry.Value.Contains(setting.Name))
            .Select(entry => entry.Key)
            .ToList();
        if (disablingStatuses.Count == 0)
        {
            return false;
        }

        setting.Meta.Enabled = false;
        setting.Meta.Statuses = setting.Meta.Statuses.Union(disablingStatuses);
        return true;
    }

    public static void TryUpdateEnablementAndStatuses(List<Setting> settings, HashSet<SettingStatus> statuses) =>
        settings.ForEach(setting => TryUpdateEnablementAndStatuses(setting, statuses));

    /// <summary>
    /// The names of the settings that a change of the device's statuses from <paramref name="oldStatuses"/> to
    /// <paramref name="newStatuses"/> disables or enables.
    /// </summary>
    public static IEnumerable<string> GetSettingsAffectedByTheStatusChange(HashSet<SettingStatus> oldStatuses, HashSet<SettingStatus> newStatuses) =>
        disabledSettingsByStatus
            .Where(entry => oldStatuses.Contains(entry.Key) != newStatuses.Contains(entry.Key))
            .SelectMany(entry => entry.Value)
            .Distinct();
}
