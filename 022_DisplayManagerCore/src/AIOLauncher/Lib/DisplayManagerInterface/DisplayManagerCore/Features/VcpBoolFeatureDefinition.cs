/*
 * An on/off display feature that asks the device whether its VCP master function is supported and,
 * if so, reads the current state into the local value during construction. Reads use the
 * non-continuous VCP call and writes use the continuous one, and FeatureValuesDefines maps between
 * the feature's bool and the sub-function value. SetValue writes to the display first and updates
 * the local value only when that write succeeds. GetValue returns the local value without asking
 * the display.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using System;
using static DisplayManagerCore.Defines.FeatureValuesDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// An on/off display feature read and written through the kit's generic VCP calls.
    /// </summary>
    public abstract class VcpBoolFeatureDefinition : BoolFeatureDefinition
    {
        IFeatureDevice _device;
        readonly VCPMasterFunction _masterFunction;

        protected VcpBoolFeatureDefinition(IFeatureDevice device, Defines.FeatureName name, VCPMasterFunction masterFunction)
            : base(name, Defines.FeatureNameDefines.GetFeatureLabel(name), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            _masterFunction = masterFunction;

            // Initialize must run before the read because IsSupported decides whether the display
            // is queried at all; an unsupported feature skips the read and leaves the local value
            // unset here.
            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            IsSupported = _device.GetDisplayControlsV2().IsFeatureSupported(_device.GetDeviceId(), _masterFunction);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            var monitorHelper = _device.GetDisplayControlsV2().MonitorHelperInstance;
            if (monitorHelper == null || !monitorHelper.GetNonContinuousVCPFeatureValue(_device.GetDeviceId(), _masterFunction, out VCPSubFunction subFunction))
            {
                return false;
            }
            // A sub-function that is neither of the feature's two values, or a feature with no
            // true/false pair, gives false and leaves value null.
            if (!GetVCPSubFunctionBool((Defines.FeatureName)Name, subFunction, out bool boolValue))
            {
                return false;
            }
            value = boolValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            VCPSubFunction subFunction = GetVCPSubFunction((Defines.FeatureName)Name, (bool)value);
            // GetVCPSubFunction returns NONE (-1) when the feature has no true/false pair, so
            // nothing is sent to the display.
            if ((int)subFunction == -1)
            {
                return false;
            }

            return _device.GetDisplayControlsV2().MonitorHelperInstance?.SetContinuousVCPFeatureValue(_masterFunction, _device.GetDeviceId(), (int)subFunction) == true;
        }

        public override bool SetValue(object newValue)
        {
            bool newBoolValue;
            // Accepts a bool or a string that bool.TryParse reads, such as "true" or "False";
            // anything else, including null, fails without touching the display.
            if (newValue is bool v)
            {
                newBoolValue = v;
            }
            else if (!bool.TryParse(newValue as string, out newBoolValue))
            {
                return false;
            }

            // Because of the short-circuit, the local value changes only after the display
            // accepted the write, so a failed write leaves both sides unchanged.
            return SetFeatureValueToDisplay(newBoolValue) && SetValueLocal(newBoolValue);
        }

        public override object GetValue() => GetValueLocal();
    }
}
