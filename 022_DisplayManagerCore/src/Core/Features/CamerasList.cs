/*
 * Presents the cameras known to a cameras handler as a selectable enum feature that is never read
 * from or written to the display. The constructor marks the feature supported only when a handler
 * is given and the display lists CAMERAS_LIST among its supported features. In that case it
 * subscribes the device to the handler and fills the options from the handler. A selection made
 * through SetValue, or a refreshed list that changes the selection, is reported to the handler
 * together with the device id and the selected string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.Utils;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using Serilog;
using Newtonsoft.Json;
namespace DisplayManagerCore.Features
{
    public class CamerasList : EnumFeatureDefinition
    {
        private IFeatureDevice? _device;
        private IDisplayCamerasHandler? _camerasHandler;

        public CamerasList(IFeatureDevice device, IDisplayCamerasHandler? camerasHandler)
            : base(FeatureName.CamerasList, FeatureNameDefines.GetFeatureLabel(FeatureName.CamerasList))
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device),
                "Feature Device cannot be null");
            // Without a handler the constructor stops here, before Initialize runs. The feature
            // stays unsupported and _camerasHandler stays null, yet Initialize and SetValue
            // dereference it with !.
            if (camerasHandler == null)
            {
                return;
            }
            _camerasHandler = camerasHandler;

            var vcpFeature = _device.GetDisplayControlsV2()
                .GetSupportedFeatures(_device.GetDeviceId())
                ?.Find(s => s.MasterFeature == VCPMasterFunction.CAMERAS_LIST);
            if (vcpFeature == null)
            {
                return;
            }

            // The device is passed as an IDeviceObserver. If it does not implement that interface,
            // the as-cast yields null.
            _camerasHandler.Subscribe(_device as IDeviceObserver);
            Initialize();

            IsSupported = true;
        }

        public override void Initialize()
        {
            UpdatePossibleValues(_camerasHandler!.GetCamerasList());
            IsInitialized = true;
        }

        public override void Dispose()
        {
            _camerasHandler?.Unsubscribe(_device as IDeviceObserver);
            _camerasHandler = null;
            _device = null!;
            IsSupported = false;
            base.Dispose();
        }
        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }
            SetValueLocal(newValue);

            // The handler is notified after the value is cached. The value is passed as its string
            // form, or as an empty string if ToString returns null.
            _camerasHandler!.TriggerAllSettingsNotification(_device!.GetDeviceId(), newValue.ToString() ?? string.Empty);
            return true;
        }
        public override object? GetValue()
        {
            return Value;
        }
        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            // Always fails, because the selection lives only in this object and in the handler.
            value = null;
            return false;
        }

        public override bool SetFeatureValueToDisplay(object? newValue)
        {
            return false;
        }
        public void UpdateList(List<string> possibleValues)
        {
            var oldValue = GetValue();
            UpdatePossibleValues(possibleValues);
            var newValue = GetValue();

            // The old and new values are compared as objects after UpdatePossibleValues runs. A
            // notification is sent only when the resulting selection differs and is a non-empty
            // string.
            if (oldValue != newValue && newValue is string selectedJson &&
                !string.IsNullOrEmpty(selectedJson))
            {
                Log.Information($"CamerasList feature value changed from '{oldValue}' to '{newValue}'. Triggering notification.");
                _camerasHandler!.TriggerAllSettingsNotification(_device!.GetDeviceId(), selectedJson);
            }
        }
    }
}
