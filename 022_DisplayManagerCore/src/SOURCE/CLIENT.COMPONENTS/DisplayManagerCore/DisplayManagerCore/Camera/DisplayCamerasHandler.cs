/*
 * Keeps the list of attached cameras in step with the devices the display controls report, and
 * routes setting reads and writes to them by device id. RefreshCamerasList compares the reported
 * devices with the current list by device path, disposing cameras that vanished and creating new
 * ones. When anything changed, it publishes the new id list to observers. Each camera gets
 * PublishSettingUpdateNotification as its callback, so its setting changes reach the same
 * observers. The camera list is the lock for camera access and the observer list the lock for
 * notification, and a refresh takes them in that order.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera;

public class DisplayCamerasHandler : IDisplayCamerasHandler, IDevicePublisher, IDisposable
{
    private IDisplayControls _displayControls;
    /// <summary>
    /// Cameras are matched by device path, and several may share one device id, which is why
    /// lookups by id return lists.
    /// </summary>
    private List<DisplayCamera> displayCameras;
    /// <summary>
    /// Guarded by its own lock; a subscriber is never added twice.
    /// </summary>
    private List<IDeviceObserver> cameraObservers = new List<IDeviceObserver>();

    public DisplayCamerasHandler(IDisplayControls displayControls)
    {
        _displayControls = displayControls ?? throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");
        displayCameras = new List<DisplayCamera>();
        // Runs before anyone can subscribe, so any list update published here reaches no observer.
        RefreshCamerasList();
        Log.Information("DisplayCamerasHandler initialized with {CameraCount} cameras.", displayCameras.Count);
    }

    public void Dispose()
    {
        Log.Information("Disposing DisplayCamerasHandler and all cameras.");
        // Each camera is disposed before the list is cleared, and after this the null display
        // controls mean RefreshCamerasList must not be called again.
        lock (displayCameras)
        {
            foreach (var camera in displayCameras)
            {
                camera.Dispose();
            }
            displayCameras.Clear();
        }
        _displayControls = null;
    }
    #region Discovery and Acquisition
    public void RefreshCamerasList()
    {
        bool hasUpdated = false;
        lock (displayCameras)
        {
            //1. Get a fresh list of camera devices
            List<IXVEVO.ExternalDisplayControl.MediaFoundation.MFDevice> newCameraDevices = _displayControls.CameraHandler.GetAllCameraDevices();

            //2. Remove cameras not in the new list
            List<DisplayCamera> camerasToRemove = displayCameras.Where(c => !newCameraDevices.Any(nd => nd.DevicePath == c._devicePath)).ToList();
            foreach (var camera in camerasToRemove)
            {
                Log.Information("Removing camera " + camera._deviceId + " as it is no longer present.");
                displayCameras.Remove(camera);
                camera.Dispose();
                hasUpdated = true;
            }

            //3. Add new cameras not yet in the DisplayCameras list
            newCameraDevices.ForEach(newCameraDevice =>
            {
                if (GetCameraUsingDevicePath(newCameraDevice.DevicePath) == null)
                {
                    Log.Information("Adding new camera: " + newCameraDevice.Name + " with devicePath: " + newCameraDevice.DevicePath);
                    // AddCamera takes the same lock again, which works because a C# lock is
                    // reentrant on the same thread.
                    AddCamera(newCameraDevice.Name, newCameraDevice.DevicePath);
                    hasUpdated = true;
                }
            });

            //4. Notify subscribers if there are any updates with camera list, camera list will be exchanged with the new deviceIds
            if (hasUpdated)
            {
                // Observers get every current device id, not just the changes, under
                // DeviceListUpdate with an empty device id.
                List<string> newCambyCameras = displayCameras.Select(c => c._deviceId).ToList();
                Log.Information("Camera list has updated, notifying subscribers.");
                // This runs while the camera lock is held and then takes the observer lock, so
                // observers handle the update inside both locks.
                PublishNotification(DeviceNotificationType.DeviceListUpdate, string.Empty, newCambyCameras);
            }
            else
            {
                Log.Information("No changes in camera list.");
            }
        }
    }

    public List<string> GetCamerasList()
    {
        lock (displayCameras)
        {
            // A new list is returned, so callers can keep it after the lock is released.
            return displayCameras.Select(c => c._deviceId).ToList();
        }
    }
    
    public List<string> GetCameraDevicePaths()
    {
        lock (displayCameras)
        {
            return displayCameras.Select(c => c._devicePath).ToList();
        }
    }
    
    private void AddCamera(string name, string devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
        {
            // Null or empty paths are ignored without logging.
            return;
        }

        Log.Information("Adding camera with deviceId: " + devicePath);
        
        var existingCamera = GetCameraUsingDevicePath(devicePath);
        if (existingCamera != null)
        {
            Log.Information("Camera with deviceId " + devicePath + " already exists.");
            return;
        }

        lock (displayCameras)
        {
            // Every value of the CameraFeatureName enum is handed over, along with the callback
            // that forwards setting changes to observers.
            DisplayCamera newCamera = new DisplayCamera(_displayControls, name, devicePath, typeof(CameraFeatureName).GetEnumValues(), PublishSettingUpdateNotification);

            displayCameras.Add(newCamera);
        }
    }

    private DisplayCamera? GetCameraUsingDevicePath(string devicePath)
    {
        if(string.IsNullOrEmpty(devicePath))
        {
            return null;
        }

        // Returns null when no camera has this path.
        return displayCameras.FirstOrDefault(c => c._devicePath == devicePath);
    }

    private List<DisplayCamera>? GetCameraUsingDeviceId(string deviceId)
    {
        if(string.IsNullOrEmpty(deviceId))
        {
            return null;
        }

        // Returns null for an empty id but an empty list when nothing matches, so callers test
        // both.
        return displayCameras.Where(c => c._deviceId == deviceId).ToList();
    }
    #endregion

    #region Settings Handler
    public bool SetCameraSetting(string deviceId, string settingName, object settingValue)
    {
        List<DisplayCamera>? cameras = GetCameraUsingDeviceId(deviceId);
        if (cameras == null || cameras.Count == 0)
        {
            Log.Warning("No camera found with deviceId " + deviceId);
            return false;
        }

        bool result = true;

        foreach (var camera in cameras)
        {
            // &= does not short-circuit, so every matching camera is tried; with two matches where
            // the first fails and the second succeeds, both receive the value and the result is
            // false.
            result &= camera.SetFeatureValue(settingName, settingValue);
        }

        return result;
    }

    public DisplaySetting? GetCameraSetting(string deviceId, string settingName)
    {
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(settingName))
        {
            Log.Warning("Device ID or setting name is null or empty.");
            return null;
        }

        List<DisplayCamera>? cameras = GetCameraUsingDeviceId(deviceId);
        if (cameras == null || cameras.Count == 0)
        {
            Log.Warning("No camera found with deviceId " + deviceId);
            return null;
        }

        // Only the first matching camera answers reads, even when several share the id.
        return cameras.First().GetSetting(settingName);
    }

    public List<DisplaySetting> GetCameraSettings(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            Log.Warning("Device ID is null or empty.");
            // A missing id or camera yields null here, not an empty list.
            return null;
        }

        List<DisplayCamera>? cameras = GetCameraUsingDeviceId(deviceId);
        if (cameras == null || cameras.Count == 0)
        {
            Log.Warning("No camera found with deviceId " + deviceId);
            return null;
        }

        return cameras.First().GetSettings();
    }
  
    public void TriggerAllSettingsNotification(string sourceDeviceId, string cameraDeviceId)
    {
        Log.Information("Triggering notification for all camera features.");
        // The source device id is only checked for being non-empty.
        if (string.IsNullOrEmpty(sourceDeviceId) || string.IsNullOrEmpty(cameraDeviceId))
        {
            Log.Warning("Source device ID or camera device ID is null or empty.");
            return;
        }

        lock (displayCameras)
        {
            List<DisplayCamera>? cameras = GetCameraUsingDeviceId(cameraDeviceId);
            if (cameras == null || cameras.Count == 0)
            {
                Log.Warning("No camera found with deviceId " + cameraDeviceId);
                return;
            }

            foreach (var setting in cameras.First().GetSettings())
            {
                // Each setting of the first matching camera is published separately as a
                // DeviceSettingUpdate tagged with the camera id.
                PublishNotification(DeviceNotificationType.DeviceSettingUpdate, cameraDeviceId, setting);
            }
        }
    }
    #endregion
    #region Publisher
    public void Subscribe(IDeviceObserver subscriber)
    {
        lock (cameraObservers)
        {
            if (!cameraObservers.Contains(subscriber))
            {
                cameraObservers.Add(subscriber);
            }
        }
    }

    public void Unsubscribe(IDeviceObserver subscriber)
    {
        lock (cameraObservers)
        {
            // Removing a subscriber that is not present does nothing.
            if(cameraObservers.Contains(subscriber))
            {
                cameraObservers.Remove(subscriber);
            }
        }
    }

    public void PublishNotification(DeviceNotificationType notificationType, string deviceId, object value)
    {
        lock (cameraObservers)
        {
            // Observers run synchronously under the observer lock. One that subscribes or
            // unsubscribes inside ProcessNotification changes the list during this foreach and
            // triggers an InvalidOperationException, and an exception from any observer stops
            // delivery to the rest.
            foreach (var observer in cameraObservers)
            {
                observer.ProcessNotification(notificationType, deviceId, value);
            }
        }
    }
    #endregion
    /// <summary>
    /// Given to every camera as its setting-change callback; it forwards the setting unchanged as a
    /// DeviceSettingUpdate.
    /// </summary>
    public void PublishSettingUpdateNotification(string deviceId, DisplaySetting setting)
    {
        Log.Information($"Publishing setting update notification for deviceId: {deviceId}, setting: {setting.Name}");
        PublishNotification(DeviceNotificationType.DeviceSettingUpdate, deviceId, setting);
    }
}
