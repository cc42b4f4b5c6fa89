/*
 * Represents a display-attached camera as a feature device. The constructor derives an id from the
 * VID/PID in the device path, builds a FeatureDefinition for each requested camera feature through
 * the factory, indexes the definitions by enum and by label, and registers the camera with
 * OSDSyncManager. Callers set and read features by label. Each write, and each comparison of the
 * camera's value against the cached one, runs under a gate keyed by device and feature. After a
 * write or an externally detected change, the shared handler in CameraFeatureDependencyDefines
 * re-sends dependent settings through the notify callback. Dispose unregisters from sync and drops
 * the features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DisplayManagerCore.Defines;
using DisplayManagerCore.Features;

using DisplayManagerCore.Utils;

using IXVEVO.ExternalDisplayControl;
using IXVEVO.ExternalDisplayControl.Interfaces;
using static DisplayManagerCore.DisplayCamera.CameraFeatureDependencyDefines;

namespace DisplayManagerCore.DisplayCamera;

/// <summary>
/// Base class for DisplayCamera.
/// </summary>
public class DisplayCamera : IFeatureDevice, IFeatureSyncDevice, IDisposable
{
    /// <summary>
    /// Display id in the form "name (vid:pid)", used in gate keys and notifications; it differs
    /// from GetDeviceId(), which returns the device path.
    /// </summary>
    public string _deviceId { get; }
    public string _name { get; }
    public string _vid { get; }
    public string _pid { get; }
    public string _devicePath { get; private set; }
    protected readonly Dictionary<CameraFeatureName, FeatureDefinition> _features;
    
    /// <summary>
    /// Maps each definition's Label back to its enum, so this table and _features always hold the
    /// same set of features.
    /// </summary>
    protected readonly Dictionary<string, CameraFeatureName> _featuresByName;

    protected readonly DisplayControlsV2 _displayControls;
    protected readonly Action<string, DisplaySetting> _notifyUpdate;

    /// <summary>
    /// Constructor
    /// </summary>
    public DisplayCamera(IDisplayControls displayControls, string name, string devicePath, Array cameraFeatureList, Action<string, DisplaySetting> notifyUpdate)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
        (_vid, _pid) = UsbMethods.ExtractVidPid(devicePath);
        // Construction fails unless both VID and PID could be extracted from the path.
        if (string.IsNullOrEmpty(_vid) || string.IsNullOrEmpty(_pid))
        {
            throw new ArgumentException("Invalid device path: VID or PID not found.");
        }
        // For example, name "Cam", VID "1234" and PID "5678" give "Cam (1234:5678)".
        _deviceId = GetDeviceId(_vid, _pid, _name);
        // Only a DisplayControlsV2 instance is accepted; any other IDisplayControls implementation
        // is treated like null and throws.
        _displayControls = displayControls as DisplayControlsV2 ?? throw new ArgumentNullException(nameof(displayControls));
        _devicePath = devicePath ?? throw new ArgumentNullException(nameof(devicePath));
        _features = new Dictionary<CameraFeatureName, FeatureDefinition>();
        _featuresByName = new Dictionary<string, CameraFeatureName>();
        
        // Add features from cameraFeatureList
        foreach (var feature in cameraFeatureList)
        {
            // Called with a null callback, so the handler neither waits nor sends anything during
            // construction.
            HandleCameraDependentFeatures(this.GetDeviceId(), this, (CameraFeatureName)feature, null);
            var featureDefinition = DisplayCameraFeatureFactory.CreateFeatureDefinition(this, (CameraFeatureName)feature);
            // Features without a factory entry yield null and are left out without error.
            if (featureDefinition != null)
            {
                // Dictionary.Add throws if the list repeats a feature or if two definitions share
                // a label.
                _features.Add((CameraFeatureName)feature, featureDefinition);
                _featuresByName.Add(featureDefinition.Label, (CameraFeatureName)feature);
            }
        }

        _notifyUpdate = notifyUpdate;

        // Registration comes last, once the feature tables and the callback are in place.
        EnableOSDSync();
    }

    public List<object> GetFeatures() => _features.Keys.Cast<object>().ToList();
    public IDisplayControls GetDisplayControls() => _displayControls;
    public IDisplayControlsV2 GetDisplayControlsV2() => _displayControls;
    /// <summary>
    /// Returns the device path, which is the key used to remove the device from OSDSyncManager.
    /// </summary>
    public string GetDeviceId() => _devicePath;

    /// <summary>
    /// Succeeds with an empty string whatever feature and value are passed.
    /// </summary>
    public bool GetVCPSubFunctionString(object feature, object value, out string strValue)
    {
        strValue = string.Empty;
        return true;
    }

    /// <summary>
    /// Succeeds with false whatever feature and value are passed.
    /// </summary>
    public bool GetVCPSubFunctionBool(object feature, object value, out bool boolValue)
    {
        boolValue = false;
        return true;
    }

    public void Dispose()
    {
        // Unregisters before the path is cleared, because DisableOSDSync looks the device up
        // through GetDeviceId(), which returns the path.
        DisableOSDSync();
        _features.Clear();
        _devicePath = null;
    }

    protected virtual void EnableOSDSync()
    {
        OSDSyncManager.AddDevice(this);
    }

    protected virtual void DisableOSDSync()
    {
        OSDSyncManager.RemoveDevice(this.GetDeviceId());
    }

    /// <summary>
    /// Sets the value of a feature by name on the device.
    /// </summary>
    /// <param name="featureName">The name of the feature to set.</param>
    /// <param name="value">The value to set for the feature.</param>
    /// <returns>True if the feature value was set; otherwise, false.</returns>
    public bool SetFeatureValue(string featureName, object value)
    {
        if (string.IsNullOrEmpty(featureName))
        {
            return false;
        }
        
        // Lookup is by label, an exact, case-sensitive match against FeatureDefinition.Label.
        if (!_featuresByName.TryGetValue(featureName, out var feature))
        {
            return false;
        }

        if (!_features.TryGetValue(feature, out var featureDefinition))
        {
            return false;
        }

        bool result;
        // The gate key combines device id, operation and label, so writes to different features or
        // to different cameras do not block each other. A null handle means the gate was not
        // obtained, and the write is skipped.
        using (var featureLock = DisplayControlsGate.Acquire($"{_deviceId}/SetFeatureValue/{featureName}"))// acquire individual feature lock
        {
            if (featureLock == null)
            {
                return false;
            }
            result = featureDefinition.SetValue(value);
        }
       
        // Dependency handling runs on the thread pool because it may sleep for the debounce
        // window; the write result is returned without waiting for it.
        Task.Run(() => { HandleCameraDependentFeatures(_deviceId, this, feature, _notifyUpdate); });

        return result;
    }

    /// <summary>
    /// Gets a display setting for the specified feature name.
    /// </summary>
    /// <param name="featureName">The name of the feature.</param>
    /// <returns>The created display setting, or null if not found.</returns>
    public DisplaySetting GetSetting(string featureName)
    {
        if (string.IsNullOrEmpty(featureName))
        {
            return null;
        }
        
        if (!_featuresByName.TryGetValue(featureName, out var feature))
        {
            return null;
        }

        if (!_features.TryGetValue(feature, out var featureDefinition))
        {
            return null;
        }

        return DisplaySettingBuilder.CreateSetting(featureDefinition);
    }

    public List<DisplaySetting> GetSettings()
    {
        List<DisplaySetting> lstDisplaySettings = new List<DisplaySetting>();

        foreach (var featureDefinition in _features.Values)
        {
            var displaySetting = DisplaySettingBuilder.CreateSetting(featureDefinition);
            // Settings the builder returns as null are left out, so the list can be shorter than
            // the feature count.
            if (displaySetting != null)
                lstDisplaySettings.Add(displaySetting);
        }

        return lstDisplaySettings;
    }

    private static string GetDeviceId(string vid, string pid, string name) => $"{name} ({vid}:{pid})";

    /// <summary>
    /// Gets the feature definition for the given CameraFeatureName.
    /// </summary>
    public FeatureDefinition GetFeatureDefinition(object feature)
    {
        if(feature is CameraFeatureName cameraFeatureName)
        {
            if (_features.TryGetValue(cameraFeatureName, out var featureDefinition))
            {
                return featureDefinition;
            }
        }
        return null;
    }

    /// <summary>
    /// Anything that is not a CameraFeatureName maps to Unknown, which the factory never creates,
    /// so lookups with it fail.
    /// </summary>
    private CameraFeatureName GetFeatureName(object feature) => feature is CameraFeatureName cameraFeatureName ? cameraFeatureName : CameraFeatureName.Unknown;
    
    /// <summary>
    /// Returns true with the camera's value only when the feature is visible, the camera read
    /// succeeds and passes validation, the cached value is read, and the two differ. Every other
    /// case gives false and default.
    /// </summary>
    public bool CheckFeatureValueForUpdate(object featureName, out object val)
    {
        if (!_features.TryGetValue(GetFeatureName(featureName), out var feature))
        {
            val = default;
            return false;
        }

        object vcpValue;
        object localValue;
        using (var featureLock = DisplayControlsGate.Acquire($"{_deviceId}/CheckFeatureValueForUpdate/{featureName}"))// acquire individual feature lock
        {
            if (featureLock == null)
            {
                val = default;
                return false;
            }
            // The checks short-circuit, so a hidden feature never triggers a camera query.
            if (!feature.IsVisible ||
                !GetFeatureValueFromCamera(feature, out vcpValue) ||
                !GetFeatureValue(feature, out localValue) ||
                Comparator.AreValuesEqual(localValue, vcpValue))
            {
                val = default;
                return false;
            }
        }
        val = vcpValue;
        return true;
    }

    private bool GetFeatureValueFromCamera(FeatureDefinition featureDefinition, out object value)
    {
        if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out value))
        {
            value = default;
            return false;
        }

        // A value that fails validation stays in value, but the false return tells the caller to
        // discard it.
        if (!featureDefinition.IsValidValue(value))
        {
            return false;
        }

        return true;
    }

    private bool GetFeatureValue(FeatureDefinition featureDefinition, out object value)
    {
        value = featureDefinition.GetValue();
        return true;    
    }

    /// <summary>
    /// Accepts a value observed on the camera. It updates only the local cache with no write back,
    /// notifies that one setting, then runs dependency handling on the calling thread, which sleeps
    /// for the debounce window when a callback is set.
    /// </summary>
    public bool FeatureValueChanged(object featureName, object val)
    {
        if (!_features.TryGetValue(GetFeatureName(featureName), out var feature))
        {
            return false;
        }

        if (!feature.SetValueLocal(val))
        {
            return false;
        }

        _notifyUpdate?.Invoke(_deviceId, DisplaySettingBuilder.CreateSetting(feature));
        HandleCameraDependentFeatures(_deviceId, this, GetFeatureName(featureName), _notifyUpdate);
        return true;
    }
}
