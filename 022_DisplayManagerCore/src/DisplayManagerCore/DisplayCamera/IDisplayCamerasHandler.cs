/*
 * Describes a camera handler that publishes device notifications to observers and must be
 * disposed; it lists cameras and reads or writes each camera's settings by device id and setting
 * name.
 */
using DisplayManagerCore.Utils;

namespace DisplayManagerCore.DisplayCamera
{
    public interface IDisplayCamerasHandler : IDevicePublisher, IDisposable
    {
        void RefreshCamerasList();
        List<string> GetCamerasList();
        List<string> GetCameraDevicePaths();

        bool SetCameraSetting(string deviceId, string settingName, object settingValue);
        DisplaySetting GetCameraSetting(string deviceId, string settingName);
        List<DisplaySetting> GetCameraSettings(string deviceId);

        void TriggerAllSettingsNotification(string sourceDeviceId, string cameraDeviceId);
    }
}
