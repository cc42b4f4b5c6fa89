/*
 * Wraps a monitor factory reset as a feature whose value is always true. The constructor checks
 * whether the display supports the reset command. SetValue drives the sequence: it resets the
 * display together with the first camera path, then resets any other camera paths. It then tries
 * to put the resolution back to a default and resyncs all settings. The value passed in is never
 * read. A failed display reset stops the sequence before any later step.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Treated as a command rather than a stored setting, so GetValue and
    /// GetFeatureValueFromDisplay both report true no matter what the display holds.
    /// </summary>
    public class FactoryReset : BoolFeatureDefinition
    {
        /// <summary>
        /// Set to null by Dispose, and every reset step dereferences it, so no member may be called
        /// after Dispose.
        /// </summary>
        IFeatureDevice _device;
        /// <summary>
        /// Optional. When null, the reset sends no camera path and no additional cameras are reset.
        /// </summary>
        private DisplayManagerCore.DisplayCamera.IDisplayCamerasHandler _camerasHandler;

        public FactoryReset(IFeatureDevice device, DisplayManagerCore.DisplayCamera.IDisplayCamerasHandler camerasHandler = null)
            : base(Defines.FeatureName.FactoryReset, GetFeatureLabel(Defines.FeatureName.FactoryReset), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            _camerasHandler = camerasHandler;

            Initialize();
            // Support comes only from the capability query and is assigned after Initialize(), so
            // this is the value that stands when construction ends.
            IsSupported = device.GetDisplayControlsV2().IsFeatureSupported(device.GetDeviceId(), VCPMasterFunction.FactoryReset);
            // Set the value to true to indicate that the feature is set enabled.
            SetValueLocal(true);
        }

        public override void Dispose()
        {
            _device = null;
            _camerasHandler = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Always return true when getting value with GetFeatureValueFromDisplay
            value = true;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            string displayId = _device.GetDeviceId();
            // A missing handler becomes an empty list, so Count logs 0 and primaryCameraPath below
            // is null.
            List<string> cameraPaths = _camerasHandler?.GetCameraDevicePaths() ?? new List<string>();
            Log.Information("FactoryReset start: displayId={DisplayId}, cameraPathCount={CameraPathCount}", displayId, cameraPaths.Count);

            // Display first, together with the first camera path (if available).
            string primaryCameraPath = cameraPaths.FirstOrDefault();
            IDisplayControlsV2 controls = _device.GetDisplayControlsV2();
            // The display reset carries the first camera path. With paths [A, B, C], A is reset
            // here and B and C are handled in the loop below.
            VCPErrorCode result = controls.ExecuteFactoryReset(displayId, primaryCameraPath);
            bool success = result == VCPErrorCode.Success;
            Log.Information(
                "FactoryReset ExecuteFactoryReset result: displayId={DisplayId}, primaryCameraPath={PrimaryCameraPath}, code={FactoryResetCode}, success={Success}",
                displayId,
                primaryCameraPath ?? "<null>",
                result,
                success);

            // On any code other than Success, the extra camera resets, the resolution reset and
            // the settings refresh are all skipped.
            if (!success)
            {
                Log.Warning(
                    "FactoryReset failed: displayId={DisplayId}, primaryCameraPath={PrimaryCameraPath}, code={FactoryResetCode}",
                    displayId,
                    primaryCameraPath ?? "<null>",
                    result);
                return false;
            }

            // Keep behavior parity with ResetCamera: attempt reset on additional camera paths too.
            ICameraHandlerV2 cameraHandler = controls.CameraHandler;
            if (cameraHandler != null)
            {
                // Skip(1) avoids resetting the first path twice. Each path is reset on its own,
                // and an exception is logged and swallowed so the remaining paths still run.
                foreach (string cameraPath in cameraPaths.Skip(1))
                {
                    try
                    {
                        bool cameraResult = cameraHandler.ExecuteCameraReset(cameraPath);
                        Log.Information(
                            "FactoryReset additional camera reset: displayId={DisplayId}, cameraPath={CameraPath}, success={Success}",
                            displayId,
                            cameraPath,
                            cameraResult);
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(
                            exception,
                            "FactoryReset additional camera reset exception: displayId={DisplayId}, cameraPath={CameraPath}",
                            displayId,
                            cameraPath);
                    }
                }
            }

            Log.Information("FactoryReset complete: displayId={DisplayId}", displayId);
            // Returns true even if some additional camera resets failed or threw, because only the
            // display reset decides success.
            return true;
        }

        /// <inheritdoc/>
        public override bool SetValue(object newValue)
        {
            // newValue is passed along but SetFeatureValueToDisplay never reads it, so any value
            // triggers a full reset.
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            // Match AIO: reset resolution/refresh rate to OS default after factory reset.
            TrySetResolutionAndRefreshRateToDefault();
            // The overall result depends on the refresh step. A device that is not a Display
            // returns false here even after a successful reset.
            return RefreshAllSettings();
        }

        public override object GetValue()
        {
            return true;
        }

        // Refreshes all settings after ExecuteFactoryReset.
        private bool RefreshAllSettings()
        {
            // The sync runs for every device type. Only the excluded-features refresh below needs
            // the concrete Display and its FeatureUpdateEvent.
            OSDSyncManager.SyncNow(_device.GetDeviceId());

            if (_device is Display display)
            {
                OSDSyncManager.RefreshExcludedFeatures(_device, display.FeatureUpdateEvent);
                return true;
            }

            return false;
        }

        private void TrySetResolutionAndRefreshRateToDefault()
        {
            // Each early return in this method silently skips the resolution reset, and SetValue
            // still goes on to the refresh.
            ResolutionAndRefreshRate resolutionFeature = _device.GetFeatureDefinition(Defines.FeatureName.ResolutionAndRefreshRate) as ResolutionAndRefreshRate;
            if (resolutionFeature?.IsSupported != true)
            {
                return;
            }

            EnumFeatureDefinition resolutionSubFeature = resolutionFeature.Settings
                .FirstOrDefault(s => s.Name is Defines.FeatureName name && name == Defines.FeatureName.Resolution)
                as EnumFeatureDefinition;

            if (resolutionSubFeature?.PossibleValues == null || resolutionSubFeature.PossibleValues.Count == 0)
            {
                return;
            }

            // The first entry of PossibleValues is taken as the default, so the order of that list
            // decides which resolution is applied.
            string defaultResolution = resolutionSubFeature.PossibleValues.FirstOrDefault();
            if (string.IsNullOrEmpty(defaultResolution))
            {
                return;
            }

            List<DisplaySetting> resolutionSetting = new()
            {
                new DisplaySetting
                {
                    // The setting is identified by the sub-feature's Label and its Type name, and
                    // the Value is the chosen resolution string.
                    Name = resolutionSubFeature.Label,
                    Type = resolutionSubFeature.Type.ToString(),
                    Value = defaultResolution
                }
            };

            // We are setting the resolution directly here due to the problems of adding MustEnableFeatures in ResolutionAndRefreshRate.
            if (!resolutionFeature.SetValue(resolutionSetting))
            {
                return;
            }
            // Rereads the actual state after the write so the cached value matches the hardware.
            // If the read fails, the cache is left as SetValue left it.
            if (resolutionFeature.GetFeatureValueFromDisplay(out object value))
            {
                resolutionFeature.SetValueLocal(value);
            }
        }
    }
}
