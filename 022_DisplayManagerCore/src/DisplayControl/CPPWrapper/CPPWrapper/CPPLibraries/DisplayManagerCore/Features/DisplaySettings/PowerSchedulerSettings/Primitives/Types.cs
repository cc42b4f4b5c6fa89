/*
 * Defines the individual fields of a display power schedule: action, days, enable flag, end date,
 * occurrence and time. Every field except the enable flag reads the display's scheduler details as
 * an ArrayList, and its TryParseFromData pulls its own part out. Action (0), time (1), occurrence
 * (2) and end date (3) sit at fixed indexes, while days are found by scanning the whole list. For
 * these fields SetFeatureValueToDisplay sends nothing and SetValue only caches. Only
 * SchedulerEnable talks to the device on write, by disabling the schedule and clearing the
 * PowerScheduler feature.
 */
using System;
using System.Collections;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Enumerations;
using global::DisplayManagerCore.Defines;
using global::IXVEVO.ExternalDisplayControl.Interfaces;
using System.Text;


namespace DisplayManagerCore.Features
{
    public class SchedulerActionSelect : EnumFeatureDefinition, ISchedulerSubFeature
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Position of the action entry within the scheduler details list.
        /// </summary>
        private int _SchedulerActionIndex = 0;

        public SchedulerActionSelect(IFeatureDevice device) : base(
                FeatureName.SchedulerAction,
                FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerAction))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
        }

        public override void Initialize()
        {
            // Every string in the action-to-string table is offered, and IsSupported follows
            // whether that list was accepted.
            IsSupported = UpdatePossibleValues(SchedulerActionValues.SchedulerActionToString.Values.ToList());
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public bool TryParseFromData(ArrayList data, out object value)
        {
            // Set the default state
            value = null;

            SchedulerAction schedulerActionValue;
            // Succeeds only when element 0 is a boxed SchedulerAction that has a known string.
            // GetFeatureValueFromDisplay calls this only with a non-empty list.
            var obj = data[_SchedulerActionIndex];
            if (obj is SchedulerAction)
            {
                schedulerActionValue = (SchedulerAction)obj;
            }
            else
            {
                return false;
            }
            
            if (!FeatureValuesDefines.GetSchedulerActionString(schedulerActionValue, out var schedulerActionString))
            {
                return false;
            }

            value = schedulerActionString;
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            var schedulerDetails = new ArrayList();

            var getSchedulerResult = _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            // A failed query or an empty list ends the read before any index is touched.
            if (getSchedulerResult != VCPErrorCode.None || schedulerDetails.Count <= 0)
            {
                return false;
            }

            return TryParseFromData(schedulerDetails, out value);
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Reports success without contacting the device.
            return true;
        }

        /// <summary>
        /// Stores the value locally only.
        /// </summary>
        public override bool SetValue(object newValue) => SetValueLocal(newValue);
        public override object GetValue() => GetValueLocal();
    }

    public class SchedulerDays : StringFeatureDefinition, ISchedulerSubFeature
    {
        private IFeatureDevice _device;

        public SchedulerDays(IFeatureDevice device) : base(
                FeatureName.SchedulerDays,
                FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerDays))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // IsReadOnly is set after Initialize runs, so the field is editable whatever
            // Initialize leaves.
            IsReadOnly = false;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public bool TryParseFromData(ArrayList data, out object value)
        {
            // Always succeeds, and a null list gives an empty string.
            value = BuildDaysString(data);
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null; // Set the default state
            var schedulerDetails = new ArrayList();
            var getSchedulerResult = _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            if (getSchedulerResult != VCPErrorCode.None || schedulerDetails.Count <= 0)
            {
                return false;
            }

            return TryParseFromData(schedulerDetails, out value);
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;
        }

        public override bool SetValue(object newValue) => SetValueLocal(newValue);

        public override object GetValue() => GetValueLocal();

        /// <summary>
        /// Walks the day map in its own key order and appends the code of each day found in the
        /// list, so the order of the result comes from the map, not the list. Boxed enum values
        /// compare by value, so Contains matches entries of the same enum type.
        /// </summary>
        public string BuildDaysString(ArrayList days)
        {
            if (days == null)
            {
                return "";
            }

            var sb = new StringBuilder();

            foreach (VCPSubFunction getDay in SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.Keys)
            {
                if (days.Contains(getDay) &&
                    SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.TryGetValue(getDay, out var dayCode))
                {
                    sb.Append(dayCode);
                }
            }

            return sb.ToString();
        }
    }

    public class SchedulerEnable : BoolFeatureDefinition 
    {
        private IFeatureDevice _device;

        public SchedulerEnable(IFeatureDevice device) : base(FeatureName.SchedulerEnable, FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerEnable), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            // IsSupported is set here unconditionally, so the check below always passes and the
            // initial value is always cached.
            IsSupported = true;

            var schedulerDetails = new ArrayList();

            var GetSchedulerResult = _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            // The flag is true exactly when the scheduler details query succeeds.
            var value = GetSchedulerResult == VCPErrorCode.None;

            if (IsSupported)
            {
                SetValueLocal(value);
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Returns the cached flag, and no device read happens here.
            value = GetValueLocal();
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            var schedulerDetails = new ArrayList();

            if (!IsValidValue(value))
            {
                return false;
            }

            // Only a false value with an existing schedule acts on the device. A true value, or
            // false with no schedule found, returns true without changes.
            if (!(bool)value &&
                _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails) == VCPErrorCode.None)
            {
                if (_device.GetDisplayControlsV2().PowerSchedulerHandler.DisableScheduler(_device.GetDeviceId()))
                {
                    // After a successful disable, the PowerScheduler feature is cleared with an
                    // empty string. Its result does not affect the return value here.
                    _device.GetFeatureDefinition(FeatureName.PowerScheduler).SetValue(string.Empty);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Caching is skipped when the device step fails.
        /// </summary>
        public override bool SetValue(object newValue) => SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        public override object GetValue() => GetValueLocal();

    }

    public class SchedulerEndDateTime : StringFeatureDefinition, ISchedulerSubFeature
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Position of the end date entry within the scheduler details list.
        /// </summary>
        private int _schedulerEndDateTimeIndex = 3;

        public SchedulerEndDateTime(IFeatureDevice device) : base(
            FeatureName.SchedulerEndDateTime,
            FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerEndDateTime))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = false;

            Initialize();
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public bool TryParseFromData(ArrayList data, out object value)
        {
            try
            {
                var schedulerEndDateTime = data[_schedulerEndDateTimeIndex] as string;
                // A non-string entry at index 3 counts as a failure.
                if (schedulerEndDateTime == null)
                {
                    value = null;
                    return false;
                }

                value = schedulerEndDateTime;
            }
            catch
            {
                // A list too short to have index 3 throws and lands here, which is reported as
                // success with a null value.
                Serilog.Log.Debug("SchedulerEndDateTime: End date time for display is not configured.");
                value = null;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Accepts only non-empty strings.
        /// </summary>
        public override bool IsValidValue(object newValue) => newValue is string dateStrValue && !String.IsNullOrEmpty(dateStrValue);

        public override bool SetValue(object newValue)
        {
            var dateStrValue = newValue as string;
            // An empty string is replaced by 3000-01-01 before caching, while null is cached
            // unchanged.
            if (dateStrValue != null && String.IsNullOrEmpty(dateStrValue))
            {
                var dateValue = new DateTime(3000, 1, 1);
                newValue = dateValue.ToString("yyyy-MM-dd");
            }
   
            return SetValueLocal(newValue);
        }
        public override object GetValue() => GetValueLocal();

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            var schedulerDetails = new ArrayList();
            var getSchedulerResult =
                _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            if (getSchedulerResult != VCPErrorCode.None || schedulerDetails.Count <= 0)
            {
                return false;
            }

            return TryParseFromData(schedulerDetails, out value);
        }
    }

    public class SchedulerOccurrenceSelect : EnumFeatureDefinition, ISchedulerSubFeature
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Position of the occurrence entry within the scheduler details list.
        /// </summary>
        private int _schedulerOccurrenceIndex = 2;

        public SchedulerOccurrenceSelect(IFeatureDevice device) : base(
                FeatureName.SchedulerOccurrence,
                FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerOccurrence))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
        }

        public override void Initialize()
        {
            // Offers every string from the occurrence-to-string table, and IsSupported follows
            // whether that list was accepted.
            IsSupported = UpdatePossibleValues(SchedulerOccurrenceValues.SchedulerOccurrenceToString.Values.ToList());
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public bool TryParseFromData(ArrayList data, out object value)
        {
            value = null; // Set the default state
            SchedulerOccurrence schedulerOccurrenceValue;
            // Succeeds only when element 2 is a boxed SchedulerOccurrence that has a known string.
            var obj = data[_schedulerOccurrenceIndex];
            if (obj is SchedulerOccurrence)
            {
                schedulerOccurrenceValue = (SchedulerOccurrence)obj;
            }
            else
            {
                return false;
            }

            if (!FeatureValuesDefines.GetSchedulerOccurrenceString(schedulerOccurrenceValue, out var schedulerOccurrenceString))
            {
                return false;
            }

            value = schedulerOccurrenceString;
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null; // Set the default state
            var schedulerDetails = new ArrayList();

            var getSchedulerResult =
                 _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            if (getSchedulerResult != VCPErrorCode.None || schedulerDetails.Count <= 0)
            {
                return false;
            }

            return TryParseFromData(schedulerDetails, out value);
        }


        public override bool SetFeatureValueToDisplay(object value)
        {
            // Reports success without contacting the device, and SetValue below only caches.
            return true;
        }

        public override bool SetValue(object newValue) => SetValueLocal(newValue);
        public override object GetValue() => GetValueLocal();
    }

    public class SchedulerTime : StringFeatureDefinition, ISchedulerSubFeature
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Position of the time entry within the scheduler details list.
        /// </summary>
        private int _schedulerTimeIndex = 1;

        public SchedulerTime(IFeatureDevice device) : base(
                FeatureName.SchedulerTime,
                FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerTime))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = false;

            Initialize();
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public bool TryParseFromData(ArrayList data, out object value)
        {
            value = null;
            var schedulerTime = data[_schedulerTimeIndex] as string;
            // A non-string entry at index 1 counts as a failure.
            if (schedulerTime == null)
            {
                return false;
            }

            value = schedulerTime;
            return true;
        }

        public override bool SetValue(object newValue) => SetValueLocal(newValue);

        public override object GetValue() => GetValueLocal();

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            var schedulerDetails = new ArrayList();

            var getSchedulerResult = _device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);
            // A failed query or an empty list returns false with a null value.
            if (getSchedulerResult != VCPErrorCode.None || schedulerDetails.Count <= 0)
            {
                return false;
            }

            return  TryParseFromData(schedulerDetails, out value);
        }
    }
}
