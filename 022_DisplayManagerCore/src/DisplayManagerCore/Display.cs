/*
 * Wraps one monitor, identified by its serial number, and exposes its features as settings
 * addressed by label. The constructor builds a definition for each requested feature and keeps
 * only the supported ones, indexed both by enum and by label. It then resolves dependencies
 * between them, reads the firmware version, and registers the display for OSD sync and firmware
 * monitoring; Dispose undoes the registrations and disposes the definitions. Hardware reads and
 * writes go through a per-serial DisplayControlsGate lease, and each accepted value change is
 * pushed to FeatureUpdateEvent subscribers. Camera settings are routed to the cameras handler,
 * using the camera id currently held by the CamerasList feature.
 */
using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.FirmwareUpdate;
using DisplayManagerCore.Features;
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using IXVEVO.ExternalDisplayControl.Enumerations;
using Serilog.Core;
using System.Text.RegularExpressions;
using Serilog;

namespace DisplayManagerCore
{
    public class Display : IDisplay, IDisposable, IFeatureSyncDevice, IFeatureDevice, IDeviceObserver
    {
        /// <summary>
        /// Sentinel value that IsOSDOpen compares reads against; a matching read is treated as "OSD
        /// open" and discarded.
        /// </summary>
        private const int OSDOpenErrorCode = 0xAAAA;

        private readonly string _serialNumber;
        private readonly string _vendorId;
        private readonly string _productId;
        private readonly string _manufacturer;
        private readonly string _name; // The user-friendly name of the display.
        /// <summary>
        /// Holds only supported definitions, keyed by enum. This dictionary owns them, so Dispose
        /// disposes every entry here.
        /// </summary>
        protected readonly Dictionary<FeatureName, FeatureDefinition> _features;
        /// <summary>
        /// Lets string-named requests find a definition through its Label. Labels must be unique,
        /// because Add throws on a repeated key.
        /// </summary>
        protected readonly Dictionary<string, FeatureName> _featureNames;
        private readonly IDisplayControlsV2 _displayControls;
        private readonly IDisplayCamerasHandler _camerasHandler;
        
        /// <summary>
        /// Set at the end of each successful GetSettings so that WaitForGetSettingsRequest can
        /// return. Being auto-reset, each Set releases one waiter.
        /// </summary>
        private readonly AutoResetEvent _settingsRequestEvent = new(false);

        /// <summary>
        /// Receives the serial number and a freshly built DisplaySetting whenever a value changes,
        /// from setters, external updates, dependency handling and camera notifications.
        /// </summary>
        public Action<string, DisplaySetting>? FeatureUpdateEvent;

        /// <summary>
        /// Stays empty until UpdateFirmwareVersion succeeds, and is replaced only by a version that
        /// passes validation.
        /// </summary>
        private string _firmwareVersion = string.Empty;
        /// <summary>
        /// Starts as Online in the constructor and changes only through SetState.
        /// </summary>
        private DisplayState _state;

        public Display(MonitorInfo info, IDisplayControlsV2 displayControls, IDisplayCamerasHandler camerasHandler, List<FeatureName> featureCollection)
        {
            if (displayControls == null)
            {
                throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");
            }
            _displayControls = displayControls;
            // A null info makes this null, which the empty check below turns into an exception.
            // After construction the serial number is therefore always non-empty.
            _serialNumber = info?.SerialNumber!;

            if (string.IsNullOrEmpty(_serialNumber))
            {
                throw new ArgumentNullException("SerialNumber", "Display serial number cannot be null or empty.");
            }
            _camerasHandler = camerasHandler!;

            // The vendor id is looked up from the manufacturer name. The product id gets a hex
            // prefix: ProductCodeIDString "1234" gives "0x1234", and a missing value gives just
            // "0x".
            _vendorId = DisplayVendorIdDefines.GetVendorID(info?.Manufacturer ?? string.Empty);
            _productId = "0x" + (info?.ProductCodeIDString ?? string.Empty);
            _manufacturer = info?.Manufacturer ?? string.Empty;
            _name = info?.UserFriendlyName ?? string.Empty;
            _state = DisplayState.Online;

            _features = new Dictionary<FeatureName, FeatureDefinition>();
            _featureNames = new Dictionary<string, FeatureName>();

            foreach (var featureName in featureCollection)
            {
                try
                {
                    FeatureDefinition? featureDefinition = FeatureDefinitionFactory.CreateFeatureDefinition(this, _camerasHandler, featureName);
                    // A null from the factory means no definition exists for this name, so the
                    // feature is skipped without logging.
                    if (featureDefinition == null)
                    {
                        continue;
                    }

                    if (!featureDefinition.IsSupported)
                    {
                        Log.Information($"Feature '{featureDefinition.Label}' is not supported on display '{_serialNumber}'. Skipping feature addition.");
                        // Nothing else references a rejected definition, so it is disposed here
                        // before being dropped.
                        featureDefinition.Dispose();
                        continue;
                    }

                    _features.Add(featureName, featureDefinition!);
                    _featureNames.Add(featureDefinition.Label, featureName);
                }
                catch (Exception ex)
                {
                    // An exception drops only this feature; construction goes on with the rest.
                    Log.Error($"Exception while creating feature definition for feature '{featureName}' on display '{_serialNumber}': {ex.Message}");
                }
            }

            // After all features are created, handle dependencies
            foreach (var kvp in _features)
            {
                // Runs only after every feature exists, so dependent features can be found. A null
                // callback means no update events fire during construction.
                FeatureDependencyDefines.HandleDependentFeatures(this, kvp.Key, null);
            }

            UpdateFirmwareVersion();
            // These registrations are the last construction step and are reversed at the start of
            // Dispose.
            EnableOSDSync();
            EnableFirmwareUpdateMonitoring();
        }

        public virtual void Dispose()
        {
            // Both registrations are removed before the definitions are disposed and cleared.
            DisableOSDSync();
            DisableFirmwareUpdateMonitoring();

            // Dispose all feature definitions
            foreach (var kvp in _features)
            {
                kvp.Value.Dispose();
            }

            _features.Clear();
            GC.SuppressFinalize(this);
        }

        protected virtual void EnableOSDSync()
        {
            // These hooks are virtual, so a subclass can replace the global registration with its
            // own behaviour.
            OSDSyncManager.AddDevice(this);
        }

        protected virtual void DisableOSDSync()
        {
            OSDSyncManager.RemoveDevice(_serialNumber);
        }

        protected virtual void EnableFirmwareUpdateMonitoring()
        {
            DisplayManagerCore.FirmwareUpdate.FirmwareUpdateMonitor.AddSerial(_serialNumber);
        }

        protected virtual void DisableFirmwareUpdateMonitoring()
        {
            FirmwareUpdateMonitor.RemoveSerial(_serialNumber);
        }

        public string GetFirmwareVersion()
        {
            return _firmwareVersion;
        }

        public string GetDisplayName()
        {
            return _name;
        }

        public string GetProductId()
        {
            return _productId;
        }

        public string GetManufacturer()
        {
            return _manufacturer;
        }

        public string GetVendorId()
        {
            return _vendorId;
        }

        public string GetDeviceId()
        {
            return _serialNumber;
        }

        public DisplayState GetState()
        {
            return _state;
        }

        private FeatureName GetFeatureName(object feature)
        {
            FeatureName featureName;
            // Only a boxed FeatureName is recognised. Any other object, such as a label string,
            // maps to Unknown, so the dictionary lookups that use it normally fail.
            if (feature is FeatureName f)
            {
                featureName = f;
            }
            else
            {
                return FeatureName.Unknown;
            }
            return featureName;
        }

        public void SetState(DisplayState state)
        {
            _state = state;
        }

        public IDisplayControls GetDisplayControls()
        {
            return _displayControls;
        }

        public IDisplayControlsV2 GetDisplayControlsV2()
        {
            return _displayControls;
        }

        private bool IsCameraSupported()
        {
            // Camera support is inferred from a supported CamerasList definition having been kept;
            // every camera path below depends on it.
            return _features.ContainsKey(FeatureName.CamerasList);
        }

        private bool GetFeatureValue(FeatureDefinition featureDefinition, out object? value)
        {
            // Returns the definition's cached value without touching the hardware, so it always
            // succeeds.
            value = featureDefinition.GetValue();
            return true;
        }

        private bool GetFeatureValueFromDisplay(FeatureDefinition featureDefinition, out object? value)
        {
            // Succeeds only when the hardware read works, the value is not the OSD sentinel and
            // the definition accepts it. A false return means the caller must ignore value.
            if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out value))
            {
                value = null;
                return false;
            }
            if (IsOSDOpen(value))
            {
                Log.Warning(_serialNumber + " - OSD is open, skipping value update for feature '" + featureDefinition.Label + "'.");
                return false;
            }
            if (!featureDefinition.IsValidValue(value)) {
                return false;
            }
            return true;
        }

        // Unified OSD/Error detection
        private bool IsOSDOpen(object? val)
        {
            if (val is int bulkErr && bulkErr == OSDOpenErrorCode)
            {
                return true;
            }
            if (val is VCPSubFunction subFn && (int)subFn == OSDOpenErrorCode)
            {
                return true;
            }
            // A list counts as OSD-open if any item matches the sentinel, even when the other
            // items are valid.
            if (val is List<object> list)
            {
                foreach (var item in list)
                {
                    if (item is int ie && ie == OSDOpenErrorCode)
                    {
                        return true;
                    }
                    if (item is VCPSubFunction sf && (int)sf == OSDOpenErrorCode)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool GetFeatureDefinition(string name, out FeatureDefinition? featureDefinition)
        {
            featureDefinition = null;
            // Resolves in two steps, label to enum and then enum to definition, and returns false
            // if either step misses.
            if (_featureNames.TryGetValue(name, out FeatureName featureName))
            {
                return _features.TryGetValue(featureName, out featureDefinition);
            }
            return false;
        }

        public bool SetSetting(string name, object value)
        {
            if (GetFeatureDefinition(name, out FeatureDefinition? featureDefinition))
            {
                bool result;
                // The gate serialises DDC/CI access per display. A null lease means the channel is
                // busy, and the write is dropped rather than waiting. The lease is released when
                // the using block ends, before events are raised.
                using (var lease = DisplayControlsGate.Acquire(_serialNumber + "/SetSetting/" + name))
                {
                    if (lease == null)
                    {
                        Log.Warning($"DDC/CI channel busy, skipping SetSetting '{name}' on display '{_serialNumber}'.");
                        return false;
                    }
                    result = featureDefinition!.SetValue(value);
                }
                if (!result)
                {
                    Log.Error($"Failed to set value for feature '{featureDefinition!.Label}' on display '{_serialNumber}'.");
                    return false;
                }

                // Subscribers get the new value first. Dependent features are then handled on a
                // thread-pool task, so this call does not wait for them and their events arrive
                // later from that thread.
                FeatureUpdateEvent?.Invoke(_serialNumber, DisplaySettingBuilder.CreateSetting(featureDefinition));
                _ = Task.Run(() =>
                {
                    FeatureDependencyDefines.HandleDependentFeatures(this, GetFeatureName(featureDefinition.Name), FeatureUpdateEvent);
                });
                return true;
            }
            else if (IsCameraSupported() && CameraFeatureNameDefines.IsCameraFeature(name))
            {
                // Camera writes go to whichever camera id CamerasList currently holds. A
                // non-string value passes null as the camera id.
                _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camerasList);
                Log.Information($"Setting camera feature '{name}' on camera '{camerasList!.GetValue()}'.");
                return _camerasHandler!.SetCameraSetting(camerasList!.GetValue() as string, name, value);
            }

            Log.Error($"Feature '{name}' not found on display '{_serialNumber}'.");
            return false;
        }

        public DisplaySetting? GetSetting(string name)
        {
            // Protect against crashes from DDC/CI library - acquire lock once
            using (DisplayControlsGate.Acquire(_serialNumber + "/GetSetting/" + name))
            {
                // Any exception from the lookup or the camera handler is logged and turned into a
                // null result.
                try
                {
                    if (GetFeatureDefinition(name, out FeatureDefinition? featureDefinition))
                    {
                        return DisplaySettingBuilder.CreateSetting(featureDefinition!);
                    }
                    else if (IsCameraSupported() && CameraFeatureNameDefines.IsCameraFeature(name))
                    {
                        _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camerasList);
                        return _camerasHandler!.GetCameraSetting(camerasList!.GetValue() as string, name);
                    }
                    // If the feature is not found, log an error or handle accordingly
                    Log.Error($"Feature '{name}' not found on display '{_serialNumber}'.");
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception while getting setting '{name}' on display '{_serialNumber}': {ex.Message}");
                    return null;
                }
            }
        }

        public List<DisplaySetting> GetSettings()
        {
            // Protect against crashes from DDC/CI library - acquire lock once
            using (DisplayControlsGate.Acquire(_serialNumber + "/GetSettings"))
            {
                try
                {
                    // Display features come first and camera settings are appended after them.
                    // Null settings from the builder are left out.
                    List<DisplaySetting> settings = new List<DisplaySetting>();
                    // Add all features as DisplaySetting objects
                    foreach (var feature in _features)
                    {
                        var setting = DisplaySettingBuilder.CreateSetting(feature.Value);
                        if (setting != null)
                        {
                            settings.Add(setting);
                        }
                    }
                    if (IsCameraSupported())
                    {
                        _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camerasList);
                        var cameraSettings = _camerasHandler?.GetCameraSettings(camerasList!.GetValue() as string);
                        if (cameraSettings != null && cameraSettings.Count > 0)
                        {
                            settings.AddRange(cameraSettings);
                        }
                    }
                    // Reached only when the list was built without an exception, including an
                    // empty list; this releases one waiting thread.
                    _settingsRequestEvent.Set();
                    return settings;
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception while getting settings on display '{_serialNumber}': {ex.Message}");
                    return new List<DisplaySetting>();
                }
            }
        }

        public void WaitForGetSettingsRequest(int timeoutMilliseconds)
        {
            // Also returns when the timeout expires. The result of WaitOne is discarded, so the
            // caller cannot tell a signal from a timeout.
            _settingsRequestEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Builds a new snapshot on each call; DeviceId and SerialNumber are both set from the
        /// serial number.
        /// </summary>
        public DisplayInfo CreateInfo() => new DisplayInfo
            {
                DeviceId = GetDeviceId(),
                FirmwareVersion = GetFirmwareVersion(),
                Manufacturer = GetManufacturer(),
                ProductId = GetProductId(),
                ProductName = GetDisplayName(),
                SerialNumber = GetDeviceId(),
                VendorId = GetVendorId(),
                State = GetState()
            };

        // Called when a feature value as changed on the display or externally. It will then update the feature and notify subscribers.
        public bool FeatureValueChanged(object featureName, object val)
        {
            // Applies a value reported from outside: only the cached value is updated through
            // SetValueLocal, and nothing is written to the display. Events and dependency handling
            // then run synchronously on the caller's thread, unlike in SetSetting.
            if (!_features.TryGetValue(GetFeatureName(featureName), out FeatureDefinition? def)) {
                return false;
            }

            if (!def.SetValueLocal(val))
            {
                return false;
            }

            FeatureUpdateEvent?.Invoke(_serialNumber, DisplaySettingBuilder.CreateSetting(def));
            FeatureDependencyDefines.HandleDependentFeatures(this, GetFeatureName(featureName), FeatureUpdateEvent);
            return true;
        }

        // Called periodically to check for feature value updates from the display.
        public bool CheckFeatureValueForUpdate(object featureName, out object? val)
        {
            // Serialize DDC/CI requests on a per-device gate. Skip the tick if the
            // gate is busy - the next poll will pick it up.
            using var pollLease = DisplayControlsGate.Acquire($"{_serialNumber}/CheckFeatureValueForUpdate/{featureName}");
            // A busy gate skips this poll; the caller sees "no change" and can try again on a
            // later tick.
            if (pollLease == null)
            {
                val = null;
                return false;
            }
            try
            {
                if (!_features.TryGetValue(GetFeatureName(featureName), out FeatureDefinition? def))
                {
                    val = null;
                    return false;
                }
                // Needs both the fresh hardware value and the cached one. A read rejected because
                // of the OSD sentinel or validation also reports "no change".
                if (!GetFeatureValueFromDisplay(def, out var newValRaw) || !GetFeatureValue(def, out var existingVal))
                {
                    val = null;
                    return false;
                }
                // Example: cached 50 and read 50 give false with val null; a read of 60 gives true
                // with val 60. The cache itself is not updated here.
                bool valueUnchanged = Comparator.AreValuesEqual(existingVal, newValRaw);
                if (valueUnchanged)
                {
                    val = null;
                    return false;
                }
                val = newValRaw;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while checking feature value for update '{featureName}' on display '{_serialNumber}': {ex.Message}");
                val = null;
                return false;
            }
        }

        public List<object> GetFeatures()
        {
            // Returns the enum keys boxed, which is the form GetFeatureName and
            // GetFeatureDefinition(object) accept.
            return _features.Keys.Cast<object>().ToList();
        }

        public FeatureDefinition? GetFeatureDefinition(object feature)
        {
            // Accepts only a FeatureName; a label string returns null here, unlike the private
            // lookup by name.
            if (feature is FeatureName name) {
                if (_features.TryGetValue(name, out var def)) {
                    return def;
                }
            }
            return null;
        }

        public bool UpdateFirmwareVersion()
        {
            string version;
            try
            {
                // Calls the firmware query through the IDisplayControls interface. A false result
                // or an exception leaves the previous version unchanged.
                if (!((IDisplayControls)_displayControls).GetFirmwareVersion(_serialNumber!, out version!))
                {
                    Log.Error($"Failed to get firmware version for display with serial number {_serialNumber}.");
                    return false;
                }
            }
            catch 
            {
                Log.Error($"Exception while fetching firmware version from display: {_serialNumber}");
                return false;
            }
            // Only digits and dots pass: "1.0.3" is accepted, while "v1.0" or "1.0a" is rejected
            // and the stored version stays as it was.
            if (String.IsNullOrEmpty(version) || !Regex.IsMatch(version, @"^[0-9.]+$"))
            {
                Log.Error($"Invalid firmware version '{version}' for display with serial number {_serialNumber}.");
                return false;
            }
            Log.Information($"new firmware version {version} for {_serialNumber}");
            _firmwareVersion = version!; 
            return true;
        }

        public void ProcessNotification(DeviceNotificationType notificationType, string deviceId, object? value)
        {
            // Notifications are ignored entirely, including unsupported types, unless a
            // CamerasList definition was kept.
            if (_features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camerasFeature))
            {
                CamerasList? cameras = camerasFeature as CamerasList;
                if (cameras == null)
                    return;

                switch (notificationType)
                {
                    case DeviceNotificationType.DeviceListUpdate:
                        Log.Information($"Received camera list update on display '{_serialNumber}'.");
                        // The new list replaces the camera options, and subscribers receive the
                        // rebuilt CamerasList setting.
                        cameras.UpdateList(value as List<string>);
                        FeatureUpdateEvent?.Invoke(_serialNumber, DisplaySettingBuilder.CreateSetting(camerasFeature));
                        break;
                    case DeviceNotificationType.DeviceSettingUpdate:
                        // Setting updates are forwarded only for the currently selected camera. A
                        // value that is not a DisplaySetting reaches subscribers as null.
                        if (cameras.GetValue() as string == deviceId)
                        {
                            Log.Information($"Camera feature '{value}' updated on camera '{deviceId}'.");
                            FeatureUpdateEvent?.Invoke(_serialNumber, value as DisplaySetting);
                        }
                        break;
                    default:
                        Log.Warning($"Unsupported notification type: {notificationType}");
                        break;
                }
            }
        }
    }
}
