/*
 * Presents camera white balance as a compound feature with two child settings, an auto flag and a
 * manual integer level, both built from one status read in the constructor. Values travel as lists
 * of DisplaySetting matched by child label. SetValue writes the list to the camera first and then
 * copies each entry into the matching child, GetValue reports the children's cached values, and
 * GetFeatureValueFromDisplay reads the camera without touching the children. If the constructor's
 * read fails, the feature has no children and is not marked supported.
 */
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraWhiteBalance : CompoundFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor for Camera FeatureDefinition
        /// </summary>
        public DisplayCameraWhiteBalance(IFeatureDevice device) : base(
            CameraFeatureName.CameraWhiteBalance,
            CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalance)
            )
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            var deviceId = _device.GetDeviceId();
            var displayControls = _device.GetDisplayControlsV2();
            var cameraHandler = displayControls.CameraHandler;

            // One hardware read supplies both the auto flag and the manual range; a failed read or
            // a null result leaves the object with no child settings.
            if (!cameraHandler.GetWhiteBalanceStatus(deviceId, out var cameraPropertyValues) ||
                cameraPropertyValues is null)
            {
                return;
            }

            AddSetting(new DisplayCameraWhiteBalanceAuto(cameraPropertyValues.IsAuto));

            // While auto is on, the camera's current value is ignored and the manual child starts
            // at Minimum instead. For example, with Minimum 0, Maximum 100 and CurrentValue 40,
            // IsAuto true gives a manual value of 0 and IsAuto false gives 40.
            AddSetting(new DisplayCameraWhiteBalanceManual(
                cameraPropertyValues.IsAuto ? cameraPropertyValues.Minimum : cameraPropertyValues.CurrentValue,
                cameraPropertyValues.Minimum,
                cameraPropertyValues.Maximum));

            // Set only after both children have been added.
            IsSupported = true;
        }

        /// <summary>
        /// Dispose of resources used by FeatureDefinition
        /// </summary>
        public override void Dispose()
        {
            _device = null;

            IsSupported = false;
            IsInitialized = false;

            base.Dispose();
        }

        /// <summary>
        /// Sets value to display and updates local value
        /// </summary>
        /// <param name="newValue">object storing new value</param>
        /// <returns>True if updated successfully</returns>
        public override bool SetValue(object newValue)
        {
            // Hardware comes first: if the camera rejects the value, no child changes.
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            if (newValue is List<DisplaySetting> settingsList)
            {
                var allSucceeded = true;

                settingsList.ForEach(newSetting =>
                {
                    // Entries are matched by comparing child Label with the entry Name; entries
                    // with no matching child are ignored.
                    var setting = Settings.Find(v => v.Label == newSetting.Name);

                    if (setting is not null && !setting.SetValue(newSetting.Value))
                    {
                        allSucceeded = false;
                    }
                });

                // Returns false if any child refused its value, even though the camera has already
                // been updated by this point.
                return allSucceeded;
            }
            // A non-list value that passes the hardware write returns true without touching the
            // children.
            return true;
        }

        /// <summary>
        /// Gets Value from feature definition
        /// </summary>
        /// <returns>object storing result</returns>
        public override object GetValue()
        {
            // Built from cached child values in Settings order, so it reflects the last SetValue
            // rather than the camera.
            var compoundSettings = new List<DisplaySetting> { };

            Settings.ForEach(setting =>
            {
                compoundSettings.Add(new DisplaySetting
                {
                    Name = setting.Label,
                    Type = setting.Type.ToString(),
                    Value = setting.GetValue()
                });
            });

            return compoundSettings;
        }

        /// <summary>
        /// Gets value from display hardware
        /// </summary>
        /// <param name="value">object storing result</param>
        /// <returns>True if get successfully</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            var cameraHandler = _device.GetDisplayControlsV2().CameraHandler;

            if (!cameraHandler.GetWhiteBalanceStatus(_device.GetDeviceId(), out var cameraPropertyValues) ||
                cameraPropertyValues is null)
            {
                value = null;
                return false;
            }

            List<DisplaySetting> res = new();

            // In auto mode the manual entry reports the cached manual child value; in manual mode
            // it reports the camera's current value. Neither branch updates the children.
            if (cameraPropertyValues.IsAuto)
            {
                var autoSetting = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceAuto);
                res.Add(new DisplaySetting
                {
                    Name = autoSetting.Label,
                    Type = autoSetting.Type.ToString(),
                    Value = true
                });

                var manualSetting = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual);
                res.Add(new DisplaySetting
                {
                    Name = manualSetting.Label,
                    Type = manualSetting.Type.ToString(),
                    Value = manualSetting.GetValue()
                });
            }
            else
            {
                var autoSetting = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceAuto);
                res.Add(new DisplaySetting
                {
                    Name = autoSetting.Label,
                    Type = autoSetting.Type.ToString(),
                    Value = false
                });

                var manualSetting = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual);
                res.Add(new DisplaySetting
                {
                    Name = manualSetting.Label,
                    Type = manualSetting.Type.ToString(),
                    Value = cameraPropertyValues.CurrentValue
                });
            }
            value = res;

            return true;
        }

        /// <summary>
        /// Sets the feature value to the display hardware
        /// </summary>
        /// <param name="value">object storing feature value</param>
        /// <returns>True if set successfully</returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            var deviceId = _device.GetDeviceId();

            if (!IsValidValue(value))
            {
                Log.Warning("Invalid value passed to SetFeatureValueToDisplay for DisplayCameraWhiteBalance");
                return false;
            }
            var results = value as List<DisplaySetting>;
            // Entries are located by comparing their Name with the label text from
            // CameraFeatureNameDefines.
            var isAuto = results?.FirstOrDefault(s => s.Name == CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceAuto))?.Value;
            var manualValue = results.FirstOrDefault(s => s.Name == CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceManual))?.Value;

            var success = false;
            // The cases are: auto true sends the fixed value 1; auto false sends the manual entry
            // if it is an int, otherwise the manual child's cached value; with no bool auto entry,
            // the manual entry is sent only if it is an int, and otherwise no call is made and
            // false is returned. For example, [auto=false, manual=55] sends 55, and [auto=false]
            // alone sends the cached level.
            if (isAuto is bool autoVal)
            {
                if (autoVal)
                {
                    success = _device.GetDisplayControlsV2().CameraHandler.SetWhiteBalanceStatus(deviceId, 1);
                }
                else
                {
                    var manualWhiteBalance = manualValue is int i ? i : (int)Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual)?.GetValue();
                    success = _device.GetDisplayControlsV2().CameraHandler.SetWhiteBalanceStatus(deviceId, manualWhiteBalance);
                }
            }
            else
            {
                if (manualValue is int manualInt)
                {
                    success = _device.GetDisplayControlsV2().CameraHandler.SetWhiteBalanceStatus(deviceId, manualInt);
                }
            }
            // Logged whether or not the call succeeded.
            Log.Information("Setting white balance auto mode to {IsAuto} and manual value to {ManualValue}", isAuto, manualValue);

            return success;
        }
    }
}
