using LensControlService.Interfaces.Settings;

namespace LensControlService.Utilities;

/// <summary>
/// Device settings that the clients' JSON requests do not read one by one: commands and file transfers that have
/// their own requests.
/// </summary>
public static class DeviceSettings
{
    public static readonly IEnumerable<string> ExcludedDeviceSettingsFromJsonOperations =
    [
        SettingsConstants.DeviceLogsSettingName,
        SettingsConstants.DeviceCrashSettingName,
        SettingsConstants.ConfigFileSettingName,
        SettingsConstants.GetSnapshotDataSettingName,
        SettingsConstants.GetPcmSnapshotDataSettingName,
        SettingsConstants.SingleFrameCaptureSettingName,
        SettingsConstants.PresenterTrackingFrameCaptureSettingName,
    ];
}
