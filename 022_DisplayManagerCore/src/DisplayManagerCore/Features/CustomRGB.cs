/*
 * Groups three child settings (red, green and blue), all built on the same device, into one
 * compound feature. Its value is a list of DisplaySetting entries, matched to children by label.
 * The constructor treats the feature as supported only if every child is supported. It also checks
 * whether the display's color preset list offers a custom RGB preset, and when it does, visibility
 * follows the ColorPreset feature's current sub-function. Reads and writes pass through to each
 * child in Settings order.
 */
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    public class CustomRGB : CompoundFeatureDefinition
    {
        private IFeatureDevice? _device;
        /// <summary>
        /// Set only when the supported color preset list contains the custom RGB sub-function;
        /// stays false when that list comes back null.
        /// </summary>
        private readonly bool _hasCustomRGB;

        public CustomRGB(IFeatureDevice device) : base(FeatureName.CustomRGB, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomRGB))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            CustomRed customRed = new(device);
            CustomGreen customGreen = new(device);
            CustomBlue customBlue = new(device);

            AddSetting(customRed);
            AddSetting(customGreen);
            AddSetting(customBlue);

            // Children are added before Initialize and the support fold, so both see all three
            // settings.
            Initialize();
            IsSupported = true;
            // Support is the AND of the children's support; for example, red and green supported
            // but blue not gives false.
            Settings.ForEach(Setting => 
            { 
                IsSupported &= Setting.IsSupported; 
            });

            // The return code is discarded; only whether the out list is null decides whether the
            // custom RGB check runs.
            _ = _device.GetDisplayControlsV2().ColorPreset.GetSupportedColorPresetValues(_device.GetDeviceId(), out var colorPresetList);

            if (colorPresetList is null)
            {
                return;
            }

            _hasCustomRGB = colorPresetList.Contains(IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction.CUSTOMRGB);
            IsVisible = !_hasCustomRGB;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool SetValue(object? newValue)
        {
            if (newValue is not List<DisplaySetting> newValueList)
            {
                return false;
            }

            var ret = true;
            // Each entry goes to the child whose Label equals its Name. A failure on one entry
            // does not stop the rest, and the result is false if any entry failed.
            newValueList.ForEach(newSetting =>
            { 
                if (!Settings.Find(v => v.Label == newSetting.Name)!.SetValue(newSetting.Value)) 
                { 
                    ret = false; 
                } 
            });
            return ret;
        }

        public override object GetValue()
        {
            List<DisplaySetting> values = new();
            Settings.ForEach(setting => 
            { 
                values.Add(new DisplaySetting() 
                { 
                    Name = setting.Label, Value = setting.GetValue() 
                }); 
            });
            return values;
        }

        public override bool GetFeatureValueFromDisplay(out object? value)
        {
            var tmpList = new List<DisplaySetting>();
            // Stops at the first child whose display read fails and returns false with a null
            // value, so a partial list is never handed out.
            foreach (var setting in Settings)
            {
                if (setting.GetFeatureValueFromDisplay(out object? retValue))
                {
                    tmpList.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString(), Value = retValue });
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = tmpList;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object? value)
        {
            if (value is List<DisplaySetting> listValue)
            {
                var ret = true;
                // Entries that name no child are skipped without affecting the result; only a
                // child's failed write makes it false. A value that is not a list returns false.
                foreach (var setting in listValue)
                {
                    var settingDef = Settings.FirstOrDefault(s => s.Label == setting.Name);
                    if (settingDef is not null)
                    {
                        if (!settingDef.SetFeatureValueToDisplay(setting.Value))
                        {
                            ret = false;
                        }
                    }
                }

                return ret;
            }
            return false;
        }

        // The purpose of this is to override Base Visible flag, because we might change
        // feature current visible status based on other feature current value.
        public override bool IsVisible => ShouldBeVisibled();

        private bool ShouldBeVisibled()
        {
            // Without the custom RGB preset the feature always stays visible.
            if (!_hasCustomRGB)
            {
                return true;
            }

            // Visible when the ColorPreset feature is missing or not a ColorPreset, or when it
            // currently selects custom RGB; hidden under any other preset.
            if (_device!.GetFeatureDefinition(FeatureName.ColorPreset) is not ColorPreset colorFeature || colorFeature.GetVCPSubFunction() == IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction.CUSTOMRGB)
            {
                return true;
            }

            return false;
        }
    }
}
