/*
 * Groups five scheduler sub-settings (action, days, time, end date, occurrence) into one compound
 * feature that reads and writes the display's power schedule. The constructor creates and
 * registers the sub-settings and treats the schedule as supported only when every one of them is.
 * It then fetches the scheduler details once and lets each sub-setting parse its own value from
 * that shared response. Values travel as lists of DisplaySetting matched by label: SetValue first
 * programs the display through EnableScheduler and then updates each sub-setting, while GetValue
 * reports cached values. The feature is enabled unless the separate SchedulerEnable feature holds
 * false.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Enumerations;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class PowerScheduler : CompoundFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Used as the end date when the caller supplies none, so a schedule saved without an end
        /// date still receives a date far in the future.
        /// </summary>
        private readonly DateTime _maxDate = new DateTime(3000, 1, 1);
        public PowerScheduler(IFeatureDevice device) : base(FeatureName.PowerScheduler, FeatureNameDefines.GetFeatureLabel(FeatureName.PowerScheduler))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Init all the settings and add them to this setting.
            SchedulerActionSelect schedulerActionSetting = new SchedulerActionSelect(device);
            SchedulerDays schedulerDaysSetting = new SchedulerDays(device);
            SchedulerTime schedulerTimeSetting = new SchedulerTime(device);
            SchedulerEndDateTime schedulerEndDateTimeSetting = new SchedulerEndDateTime(device);
            SchedulerOccurrenceSelect schedulerOccurrenceSetting = new SchedulerOccurrenceSelect(device);

            AddSetting(schedulerActionSetting);
            AddSetting(schedulerDaysSetting);
            AddSetting(schedulerTimeSetting);
            AddSetting(schedulerEndDateTimeSetting);
            // Registration order fixes the order of Settings, which GetValue and
            // GetFeatureValueFromDisplay follow when they build their lists.
            AddSetting(schedulerOccurrenceSetting);

            // Determine if the settings are supported.
            IsSupported = Settings.TrueForAll(s => s.IsSupported);

            if (!IsSupported)
                return;

            // Get the Scheduler Value and Initialize the action configuration.
            var schedulerResponse = new ArrayList();
            // A failed call or an empty response skips the parsing below, so no sub-setting
            // receives a value from this read.
            if (_device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerResponse) == VCPErrorCode.SUCCESS &&
                schedulerResponse.Count > 0)
            {
                // Initialization of each setting from the response.
                if (schedulerActionSetting.TryParseFromData(schedulerResponse, out var schedulerActionValue))
                    schedulerActionSetting.SetValueLocal(schedulerActionValue);
                if (schedulerTimeSetting.TryParseFromData(schedulerResponse, out var schedulerTimeValue))
                    schedulerTimeSetting.SetValueLocal(schedulerTimeValue);
                if (schedulerOccurrenceSetting.TryParseFromData(schedulerResponse, out var schedulerOccurrenceValue))
                    schedulerOccurrenceSetting.SetValueLocal(schedulerOccurrenceValue);
                if (schedulerEndDateTimeSetting.TryParseFromData(schedulerResponse, out var schedulerEndDateTimeValue))
                    schedulerEndDateTimeSetting.SetValueLocal(schedulerEndDateTimeValue);
                if (schedulerDaysSetting.TryParseFromData(schedulerResponse, out var schedulerDays))
                    schedulerDaysSetting.SetValueLocal(schedulerDays);
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool SetValue(object newValue)
        {
            var dscValue = newValue as string;
            // An empty string acts as a reset request: only the time sub-setting is cleared,
            // nothing is sent to the display, and true is returned.
            if (dscValue != null && dscValue == string.Empty)
            {
                var timeSetting = Settings.Find(v => v.Label == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerTime));
                timeSetting?.SetValue(string.Empty);
                return true;
            }

            // Any other non-list input, including null, is rejected.
            var displaySetting = newValue as List<DisplaySetting>;
            if (displaySetting == null)
                return false;

            // ret collects per-setting failures from the loop below. Because the display is
            // programmed first, a schedule the display rejects leaves every sub-setting unchanged.
            bool ret = true;

            // Set the scheduler value with the API
            if (!SetFeatureValueToDisplay(displaySetting))
                return false;

            // For each feature that is set in this list, find it and set its new value
            displaySetting.ForEach(newSetting =>
            {
                // Sub-settings are matched by comparing their Label with DisplaySetting.Name.
                var setting = Settings.Find(v => v.Label == newSetting.Name);
                if (!setting.SetValue(newSetting.Value))
                {
                    ret = false;

                    // At this point the display already holds the full schedule, so a sub-setting
                    // that refuses its new value disables the scheduler on the display. The loop
                    // still goes on with the remaining entries.
                    _device.GetDisplayControlsV2().PowerSchedulerHandler.DisableScheduler(_device.GetDeviceId());
                }
            });

            return ret;
        }

        public override object GetValue()
        {
            // Entries carry only Name and Value here, unlike GetFeatureValueFromDisplay, which
            // also fills Type.
            List<DisplaySetting> values = new List<DisplaySetting>();
            Settings.ForEach(setting =>
            {
                DisplaySetting newValue = new DisplaySetting()
                {
                    Name = setting.Label,
                    Value = setting.GetValue()
                };
                values.Add(newValue);
            });
            return values;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            var scheduleResponse = new ArrayList();
            // Unlike the constructor, this reads the display afresh and does not touch the cached
            // sub-setting values.
            if (_device.GetDisplayControlsV2().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref scheduleResponse) != VCPErrorCode.SUCCESS ||
                scheduleResponse.Count == 0)
                return false;

            List<DisplaySetting> values = new List<DisplaySetting>();
            foreach (FeatureDefinition setting in Settings)
            {
                // The read is all-or-nothing: the first setting that is not a scheduler
                // sub-feature, or cannot parse the response, makes the whole read fail with value
                // null.
                if (setting is ISchedulerSubFeature schedulerSetting &&
                    schedulerSetting.TryParseFromData(scheduleResponse, out object schedulingValue))
                {
                    DisplaySetting newValue = new DisplaySetting()
                    {
                        Name = setting.Label,
                        Type = setting.Type.ToString(),
                        Value = schedulingValue
                    };
                    values.Add(newValue);
                }
                else
                {
                    return false;
                }
            }

            value = values;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            var action = SchedulerAction.ONLY_POWER_OFF; // Always power off
            var time = "12:00AM"; // Default
            // If the list has no occurrence entry, it stays CUSTOM and falls to the last branch
            // below, which sends both the end date and the days list.
            var occurrence = SchedulerOccurrence.CUSTOM;
            var endDate = _maxDate;
            var days = new List<VCPSubFunction>();

            if (value is not List<DisplaySetting> scheduleValues)
                return false;

            // Entries are matched by label. Names matching none of the five labels are ignored,
            // and a later duplicate overwrites an earlier one.
            foreach (DisplaySetting setting in scheduleValues)
            {
                if (setting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerAction))
                {
                    if (!SchedulerActionValues.StringToSchedulerAction.TryGetValue((string)setting.Value, out action))
                        return false;
                }
                else if (setting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerTime))
                {
                    time = (string)setting.Value;
                }
                else if (setting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerOccurrence))
                {
                    if (!SchedulerOccurrenceValues.StringToSchedulerOccurrence.TryGetValue((string)setting.Value, out occurrence))
                        return false;
                }
                else if (setting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerEndDateTime))
                {
                    // An empty or null end date keeps _maxDate. A non-empty string that
                    // DateTime.TryParse rejects aborts the whole write.
                    if (!string.IsNullOrEmpty((string)setting.Value))
                    {
                        if (!DateTime.TryParse((string)setting.Value, out endDate))
                            return false;
                    }
                }
                else if (setting.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerDays))
                {
                    // An empty days string makes days null rather than an empty list, and the
                    // custom branch below passes that null on as is.
                    if (!BuildDaysList((string)setting.Value, out days))
                        return false;
                }
            }

            // For once or never, pass null for the end date and the days.
            if (occurrence == SchedulerOccurrence.ONCE || occurrence == SchedulerOccurrence.NONE)
            {
                if (!_device.GetDisplayControlsV2().PowerSchedulerHandler.EnableScheduler(_device.GetDeviceId(), action, time, occurrence, null, null))
                    return false;
            }
            // For the fixed patterns, pass the end date without a days list.
            else if (occurrence == SchedulerOccurrence.WEEKDAYS ||
                occurrence == SchedulerOccurrence.WEEKENDS ||
                occurrence == SchedulerOccurrence.EVERYDAY)
            {
                // Make sure to pass the days list as null.
                if (!_device.GetDisplayControlsV2().PowerSchedulerHandler.EnableScheduler(_device.GetDeviceId(), action, time, occurrence, endDate, null))
                    return false;
            }
            else
            {
                // Use the user selected end date.
                // Use the user chosen days.
                if (!_device.GetDisplayControlsV2().PowerSchedulerHandler.EnableScheduler(_device.GetDeviceId(), action, time, occurrence, endDate, days))
                    return false;
            }

            // Reached only when EnableScheduler reported success in the chosen branch.
            return true;
        }

        /// <summary>
        /// Turns a day string into one sub-function per day known to SchedulerOccurrenceDayMap, in
        /// that map's value order. Each day gets its own code when its label occurs in the string,
        /// and its off counterpart from SchedulerOccurrenceDayMapOnOff otherwise. Matching uses
        /// string.Contains, so a label is found anywhere in the text. For example, with labels A
        /// and B and an input containing only A, the output is [code of A, off code of B].
        /// </summary>
        public bool BuildDaysList(string days, out List<VCPSubFunction> dayListOut)
        {
            // If days is empty or null, this is ok.
            if (string.IsNullOrEmpty(days))
            {
                dayListOut = null;
                return true;
            }

            List<VCPSubFunction> dayList = new List<VCPSubFunction>();
            foreach (var setting in SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.Values)
            {
                if (days.Contains(setting))
                {
                    if (SchedulerOccurrenceValues.SchedulerOccurrenceDayMapInverse.TryGetValue(setting, out var schedulerDay))
                    {
                        dayList.Add(schedulerDay);
                    }
                }
                else
                {
                    // If the day is not there, make sure the scheduler day is off.
                    if (!SchedulerOccurrenceValues.SchedulerOccurrenceDayMapInverse.TryGetValue(setting, out var schedulerDay))
                        continue;

                    // A day with no off counterpart fails the whole build, returning false with a
                    // null list. A label missing from the inverse map is simply skipped.
                    if (!SchedulerOccurrenceValues.SchedulerOccurrenceDayMapOnOff.TryGetValue(schedulerDay, out var schedulerDayOnOff))
                    {
                        dayListOut = null;
                        return false;
                    }
                    dayList.Add(schedulerDayOnOff);
                }
            }
            dayListOut = dayList;
            return true;
        }

        /// <summary>
        /// Recomputed on every read from the current SchedulerEnable value rather than cached.
        /// </summary>
        public override bool IsEnable =>
            !ShouldBeDisabled();

        /// <summary>
        /// This function returns true if the scheduler should be
        /// disabled based on the state of the Scheduler Enable DDM.
        /// </summary>
        /// <returns>True if Scheduler Enable is set to OFF.</returns>
        private bool ShouldBeDisabled()
        {
            // A missing SchedulerEnable feature or a null value leaves schedulerEnable null, which
            // fails the bool test and yields false, leaving the scheduler enabled. For a bool, the
            // result is its negation.
            var schedulerEnable = _device.GetFeatureDefinition(FeatureName.SchedulerEnable)?.GetValue();
            if (schedulerEnable is bool)
            {
                return (schedulerEnable is bool isOn) && !isOn;
            }

            return false;
        }

    }
}
