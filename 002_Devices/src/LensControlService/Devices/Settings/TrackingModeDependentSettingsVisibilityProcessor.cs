using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Hides, in a camera's settings list, the settings that its "Camera Tracking Mode" makes meaningless, by the rules
/// <see cref="CameraTrackingModeSettingConfig"/> applies when the tracking mode is read or changes: pan, tilt and
/// zoom only without tracking; the auto tracking settings only in the modes that use them.
/// </summary>
internal static class TrackingModeDependentSettingsVisibilityProcessor
{
    private static readonly string[] ptzSettings = [SettingsConstants.PanSettingsName, SettingsConstants.TiltSettingsName, SettingsConstants.ZoomSettingsName];
    private static readonly string[] autoTrackingSettings =
    [
        SettingsConstants.CameraMovementSettingName,
        SettingsConstants.TrackingSpeedSettingName,
        SettingsConstants.FrameSizeSettingName,
        SettingsConstants.MaximumZoomSettingName
    ];
    private static readonly string[] hiddenInPresenterMode = [SettingsConstants.CameraMovementSettingName, SettingsConstants.MaximumZoomSettingName];

    public static void TryUpdate(List<Setting> settings)
    {
        var trackingMode = settings.FirstOrDefault(s => s.Name == SettingsConstants.CameraTrackingModeSettingName)?.Value?.ToString();
        if (trackingMode is null)
        {
            return;
        }

        foreach (var setting in settings)
        {
            var hidden = ptzSettings.Contains(setting.Name)
                ? trackingMode != SettingsConstants.TrackingModeSettingValueOff
                : autoTrackingSettings.Contains(setting.Name)
                  && (!CameraTrackingModeSettingConfig.IsChildSettingVisible(trackingMode)
                      || (trackingMode == SettingsConstants.TrackingModeSettingValuePresenter && hiddenInPresenterMode.Contains(setting.Name)));
            if (hidden)
            {
                setting.Meta.Visible = false;
            }
        }
    }
}
