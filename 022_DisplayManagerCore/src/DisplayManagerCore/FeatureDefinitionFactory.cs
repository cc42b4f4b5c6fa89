/*
 * Builds display feature objects and defines the base classes they derive from. A static table
 * maps each FeatureName to a constructor taking the feature device and the camera handler.
 * IFeatureDefinition declares the lifecycle, value and display operations, and FeatureDefinition
 * adds name, label, type and a locally cached Value that is validated before it is stored. The
 * Bool, Int, Enum, String and Compound bases set the starting value, the validation rule and what
 * Initialize and Dispose do. NewControlValueGuard reads and writes a NewControlValue feature while
 * holding a DisplayControlsGate scope.
 */
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.Features;
using Serilog;
using System;
using System.Linq;
using DisplayManagerCore.Defines;

namespace DisplayManagerCore
{
    public class FeatureDefinitionFactory
    {
        /// <summary>
        /// Static and shared by every caller; each lambda builds a new object on each call, and
        /// only CamerasList and FactoryReset receive the camera handler while the rest ignore it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<FeatureName, Func<IFeatureDevice, IDisplayCamerasHandler, FeatureDefinition>> _featureMap = new()
        {
            { FeatureName.Brightness, (d, c) => new DisplayBrightness(d) },
            { FeatureName.Contrast, (d, c) => new DisplayContrast(d) },
            { FeatureName.Sharpness, (d, c) => new DisplaySharpness(d) },
            { FeatureName.DynamicContrast, (d, c) => new DynamicContrast(d) },
            { FeatureName.BlackStretch, (d, c) => new BlackStretch(d) },
            { FeatureName.InputSource, (d, c) => new InputSource(d) },
            { FeatureName.ColorPreset, (d, c) => new ColorPreset(d) },
            { FeatureName.CustomRGB, (d, c) => new CustomRGB(d) },
            { FeatureName.PowerConsumption, (d, c) => new PowerConsumption(d) },
            { FeatureName.HotPlugDetection, (d, c) => new HotPlugDetection(d) },
            { FeatureName.AutoSwitchInputSource, (d, c) => new AutoSwitchInputSource(d) },
            { FeatureName.PowerMode, (d, c) => new PowerMode(d) },
            { FeatureName.ResolutionAndRefreshRate, (d, c) => new ResolutionAndRefreshRate(d) },
            { FeatureName.ResolutionAndRefreshRateCloud, (d, c) => new ResolutionAndRefreshRateCloud(d) },
            { FeatureName.CamerasList, (d,c) => new CamerasList(d, c) },
            { FeatureName.SystemVolume, (d,c) => new SystemVolume(d) },
            { FeatureName.SystemMute, (d,c) => new SystemMute(d) },
            { FeatureName.AINoiseCancellation, (d, c) => new AINoiseCancellation(d) },
            { FeatureName.HardwareRevision, (d, c) => new HardwareRevision(d) },
            { FeatureName.MacAddress, (d, c) => new MacAddress(d) },
            { FeatureName.ResponseTime, (d, c) => new ResponseTime(d) },
            { FeatureName.AutoSleep, (d, c) => new AutoSleep(d) },
            { FeatureName.FactoryReset, (d, c) => new FactoryReset(d,c) },
            { FeatureName.UsbcConfigurationStatus, (d, c) => new UsbcConfigurationStatus(d) },
            { FeatureName.AutoBrightness, (d, c) => new AutoBrightness(d) },
            { FeatureName.HDR, (d,c) => new HDR(d) },
            { FeatureName.PortMode, (d,c) => new PortMode(d) },
            { FeatureName.ConferencingMode, (d,c) => new ConferencingMode(d) },
            { FeatureName.AudioPreset, (d,c) => new AudioPreset(d) },
            { FeatureName.PowerScheduler, (d,c) => new PowerScheduler(d) },
            { FeatureName.SchedulerEnable, (d,c) => new SchedulerEnable(d) },
            { FeatureName.PersistentUSBCInputState, (d,c) => new PersistentUSBCInputState(d) },
            { FeatureName.ITAdminDisableDisplayCamera, (d,c) => new ITAdminDisableDisplayCamera(d) },
            { FeatureName.DisableDisplayCamera, (d,c) => new DisableDisplayCamera(d) },
            { FeatureName.DisableDisplaySpeaker, (d,c) => new DisableDisplaySpeaker(d) },
            { FeatureName.BacklightHours, (d,c) => new BacklightHours(d) },
            { FeatureName.SplitScreen, (d,c) => new SplitScreen(d) },
            { FeatureName.NewControlValue, (d,c) => new NewControlValue(d) }
        };

        /// <summary>
        /// A FeatureName with no entry in the table returns null, so callers must check the result
        /// before using it.
        /// </summary>
        public static FeatureDefinition? CreateFeatureDefinition(IFeatureDevice device, IDisplayCamerasHandler camerasHandler, FeatureName feature)
        {
            if (_featureMap.TryGetValue(feature, out var factory))
                return factory(device, camerasHandler);

            return null;
        }
    }

    /// <summary>
    /// Bool features need no device probe in this base: Initialize marks them both initialized and
    /// supported, and Dispose clears both flags.
    /// </summary>
    public abstract class BoolFeatureDefinition : FeatureDefinition
    {
        public bool DefaultValue { get; protected set; }

        public BoolFeatureDefinition(object featureName, string label, bool defaultValue = false) : base(featureName, label, DisplayFeatureType.Bool)
        {
            DefaultValue = defaultValue;
            // Seeding Value with the default means GetValueLocal returns it before any value is
            // read or set.
            Value = defaultValue;
        }

        public override void Dispose()
        {
            IsInitialized = false;
            IsSupported = false;
        }

        public override void Initialize()
        {
            IsInitialized = true;
            IsSupported = true;
        }

        public override bool IsValidValue(object newValue)
        {
            // Only a boxed bool passes; null, ints and strings such as "true" are rejected.
            return newValue is bool;
        }
    }

    /// <summary>
    /// A compound value is a List&lt;DisplaySetting&gt;, and each entry is routed to the child
    /// whose Label equals the entry's Name.
    /// </summary>
    public abstract class CompoundFeatureDefinition : FeatureDefinition
    {
        public System.Collections.Generic.List<FeatureDefinition> Settings { get; }

        public CompoundFeatureDefinition(object featureName, string label) : base(featureName, label, DisplayFeatureType.Compound)
        {
            Settings = new System.Collections.Generic.List<FeatureDefinition>();
        }

        /// <summary>
        /// Children are disposed before the list is cleared, so they cannot be reached afterwards;
        /// IsSupported is left as it was.
        /// </summary>
        public override void Dispose()
        {
            foreach (FeatureDefinition item in Settings)
            {
                item.Dispose();
            }
            Settings.Clear();
            IsInitialized = false;
        }

        public override void Initialize()
        {
            IsInitialized = true;
            // The flag is ANDed with each child's flag, so one child that fails to initialize
            // leaves the compound false, while an empty list leaves it true.
            Settings.ForEach(setting => { setting.Initialize(); IsInitialized &= setting.IsInitialized; });
        }

        public void AddSetting(FeatureDefinition? setting)
        {
            // Add only if the setting is not null and no setting with the same label exists
            if (setting is FeatureDefinition && !Settings.Any(s => s.Label == setting.Label))
            {
                // When a setting with the same label already exists, the new one is silently
                // dropped and the first one stays.
                Settings.Add(setting);
            }
        }
        public void RemoveSetting(FeatureDefinition? setting)
        {
            // Remove only if the setting is not null
            if (setting != null)
            {
                // Matching is by label rather than by reference, so a different object that
                // carries the same label still removes the stored child.
                Settings.RemoveAll(s => s.Label == setting.Label);
            }
        }

        public override bool IsValidValue(object newValue)
        {
            if (newValue is not System.Collections.Generic.List<DisplaySetting> newFeatures)
                return false;

            foreach (DisplaySetting settings in newFeatures)
            {
                // Every entry must name an existing child and pass that child's own check; for
                // example, an entry named "X" with no child labelled "X" fails the whole list,
                // while an empty list passes.
                if (Settings.Find(s => s.Label == settings.Name) is not FeatureDefinition feature || !feature.IsValidValue(settings.Value))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool SetValueLocal(object newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }

            bool ret = true;
            ((System.Collections.Generic.List<DisplaySetting>)newValue).ForEach(newSetting =>
            {
                // The lookup cannot come back null here because IsValidValue has already found a
                // child for every entry; the loop keeps going after a child rejects a value, so
                // earlier entries stay applied, and only the children's values change, not the
                // compound's own Value.
                if (!Settings.Find(v => v.Label == newSetting.Name)!.SetValueLocal(newSetting.Value))
                {
                    ret = false;
                }
            });

            return ret;
        }
    }

    /// <summary>
    /// The value is a string chosen from PossibleValues; it starts as an empty string, which fails
    /// validation until UpdatePossibleValues supplies a list.
    /// </summary>
    public abstract class EnumFeatureDefinition : FeatureDefinition
    {
        public System.Collections.Generic.List<string> PossibleValues { get; }

        public EnumFeatureDefinition(object featureName, string label) : base(featureName, label, DisplayFeatureType.Enum)
        {
            PossibleValues = new System.Collections.Generic.List<string>();
            Value = string.Empty;
        }

        public override void Initialize()
        {
            IsSupported = true;
        }

        public override void Dispose()
        {
            PossibleValues.Clear();
            IsSupported = false;
        }

        public string? NormalizeValue(string value)
        {
            // Returns the stored spelling of a case-insensitive match, e.g. input "standard"
            // against ["Standard"] gives "Standard"; returns null when nothing matches.
            return PossibleValues.Find(v => string.Equals(v, value, System.StringComparison.OrdinalIgnoreCase));
        }

        public override bool IsValidValue(object newValue)
        {
            if (newValue is not string enumString || string.IsNullOrEmpty(enumString))
            {
                return false;
            }

            return NormalizeValue(enumString) is not null;
        }

        /// <summary>
        /// The list is cleared first, so a null or empty argument leaves no possible values, makes
        /// every value invalid and returns false without changing Value.
        /// </summary>
        public bool UpdatePossibleValues(System.Collections.Generic.List<string> possibleValues)
        {
            PossibleValues.Clear();
            if (possibleValues is null || possibleValues.Count == 0)
            {
                return false;
            }

            PossibleValues.AddRange(possibleValues);

            // Contains is case-sensitive, unlike NormalizeValue; if the current value is not in
            // the new list it falls back to the first entry, e.g. "" after construction with
            // ["A","B"] becomes "A".
            if (!PossibleValues.Contains(Value as string))
            {
                Value = PossibleValues.FirstOrDefault();
            }

            return true;
        }
    }

    /// <summary>
    /// SetValueLocal and GetValueLocal work only on the cached Value; SetValue, GetValue and the
    /// display read and write are left to concrete subclasses. IsEnable and IsVisible both start
    /// true.
    /// </summary>
    public abstract class FeatureDefinition : IFeatureDefinition
    {
        public object Name { get; }
        public string Label { get; }
        protected object? Value { get; set; }

        public DisplayFeatureType Type { get; }
        public virtual bool IsEnable { get; set; }
        public virtual bool IsVisible { get; set; }

        protected FeatureDefinition(object featureName, string label, DisplayFeatureType type)
        {
            Name = featureName;
            Label = label;
            Type = type;
            Value = null;
            IsEnable = true;
            IsVisible = true;
        }

        /// <summary>
        /// Validation is delegated to the subclass's IsValidValue; a rejected value returns false
        /// and leaves the cached value unchanged.
        /// </summary>
        public virtual bool SetValueLocal(object newValue)
        {
            if (!IsValidValue(newValue))
            {
                return false;
            }

            Value = newValue;
            return true;
        }

        public virtual object? GetValueLocal()
        {
            return Value;
        }
    }

    /// <summary>
    /// An abstract class rather than an interface, so it can carry the IsSupported and
    /// IsInitialized flags, which the subclasses set in Initialize and Dispose.
    /// </summary>
    public abstract class IFeatureDefinition : IDisposable
    {
        public bool IsSupported { get; set; }
        public bool IsInitialized { get; set; }

        public abstract void Initialize();
        public abstract void Dispose();
        public abstract bool SetValue(object newValue);
        public abstract object GetValue();
        public abstract bool IsValidValue(object newValue);
        /// <summary>
        /// Reports success through the return value and passes the read value through the out
        /// parameter.
        /// </summary>
        public abstract bool GetFeatureValueFromDisplay(out object? value);
        public abstract bool SetFeatureValueToDisplay(object value);
    }

    public abstract class IntFeatureDefinition : FeatureDefinition
    {
        public int MaxValue { get; set; }
        public int MinValue { get; set; }

        public IntFeatureDefinition(object featureName, string label, int min, int max) : base(featureName, label, DisplayFeatureType.Int)
        {
            MinValue = min;
            MaxValue = max;
            // Starts at the midpoint using integer division, e.g. min 0 and max 5 give 2.
            Value = (MaxValue + MinValue) / 2;
        }

        public override void Dispose()
        {
            IsInitialized = false;
        }

        public override void Initialize()
        {
            IsSupported = true;
        }

        public override bool IsValidValue(object newValue)
        {
            // An int equal to the VCPSubFunction.Error code is refused even when it lies inside
            // the range; any other int must fall within MinValue and MaxValue, inclusive.
            if ((newValue is not int tempValue) || (tempValue == (int)IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction.Error))
                return false;

            return tempValue >= MinValue && tempValue <= MaxValue;
        }

        public bool UpdateRange(int min, int max, int step)
        {
            // An empty or inverted range is refused and the old bounds stay in place.
            if (min >= max)
                return false;

            MinValue = min;
            MaxValue = max;

            // A current value inside the new bounds is kept; otherwise it resets to the midpoint,
            // e.g. value 80 with UpdateRange(0, 50, 1) becomes 25.
            if (Value != null && Value is int tempValue && tempValue >= MinValue && tempValue <= MaxValue)
                return true;

            Value = (MaxValue + MinValue) / 2;
            return true;
        }
    }

    public abstract class StringFeatureDefinition : FeatureDefinition
    {
        public bool IsReadOnly { get; set; }
        public StringFeatureDefinition(DisplayManagerCore.Defines.FeatureName featureName, string label) : base(featureName, label, DisplayFeatureType.String)
        {
            Value = string.Empty;
        }

        public override void Initialize()
        {
            IsSupported = true;
        }

        public override void Dispose()
        {
            IsSupported = false;
        }

        public override bool IsValidValue(object newValue)
        {
            // Any string is accepted, including an empty one; IsReadOnly is not checked here.
            return newValue is string;
        }
    }

    /// <summary>
    /// Each call takes a DisplayControlsGate scope, which the using declaration releases when the
    /// method returns.
    /// </summary>
    public sealed class NewControlValueGuard
    {
        private readonly string _deviceId;
        private readonly Features.NewControlValue _feature;

        public NewControlValueGuard(string deviceId, Features.NewControlValue feature)
        {
            _deviceId = deviceId;
            _feature = feature;
        }

        public bool HasChanged()
        {
            using var scope = Utils.DisplayControlsGate.Acquire("HasChanged");
            // A null scope means the gate was not obtained; the method then returns true without
            // reading the display, so callers carry on.
            if (scope is null)
            {
                return true; // proceed, don't block
            }

            // The bool returned by the read is ignored and only the out value is checked: the
            // Error code logs and returns false, while any other value, including null, returns
            // true.
            _feature.GetFeatureValueFromDisplay(out var newValue);
            if (newValue is IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction value && value.Equals(IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction.Error))
            {
                Log.Information("Failed to get NewControlValue for device " + _deviceId + ": OSD is open");
                return false;
            }

            return true;
        }

        public void Reset()
        {
            using var scope = Utils.DisplayControlsGate.Acquire("Reset");
            if (scope is null)
            {
                return;
            }

            // Writes the OSDOpen sub-function to the display; when the gate cannot be acquired,
            // nothing is written.
            _feature.SetFeatureValueToDisplay(IXVEVO.ExternalDisplayControl.Enumerations.VCPSubFunction.OSDOpen);
        }
    }
}
