/*
 * Exposes a one-shot camera reset as a boolean feature whose value is always true, so it acts as a
 * trigger rather than a stored setting. Writing any value asks the camera handler to reset the
 * device. Only if that reset succeeds does it run an on-screen settings sync for the same device
 * id.
 */
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Interfaces;
using System;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Provider for Camera Reset feature
    /// </summary>
    public class CameraReset : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public CameraReset(IFeatureDevice device) :
            base(CameraFeatureName.CameraReset, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraReset), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // Support is set unconditionally here, with no query to the device first.
            IsSupported = true;
            SetValueLocal(true);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = true;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The value argument is ignored, so writing any value causes a reset.
            return ((ICameraHandler)_device.GetDisplayControlsV2().CameraHandler).ExecuteCameraReset(_device.GetDeviceId());
        }

        public override bool SetValue(object newValue)
        {
            // The && short-circuits, so the sync runs only after a successful reset; a failed
            // reset returns false without syncing.
            return SetFeatureValueToDisplay(newValue) && RefreshAllSettings();
        }

        public override object GetValue()
        {
            return true;
        }

        private bool RefreshAllSettings()
        {
            OSDSyncManager.SyncNow(_device.GetDeviceId());
            return true;
        }
    }
}
