// Stand-in for the monitor-control kit's power-scheduler handler (DisplayControlsV2.PowerSchedulerHandler).
// The kit keeps a Windows scheduled task that runs HPExternalControlScheduler; here the schedule is
// kept on the virtual monitor and reported in the kit's layout: [0] action, [1] time ("hh:mmAM"),
// [2] occurrence, [3] end date ("yyyy-MM-dd", when it has one), then the days it runs on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace IXVEVO.ExternalDisplayControl
{
    public class PowerSchedulerHandler
    {
        private static readonly VCPSubFunction[] Weekdays =
        {
            VCPSubFunction.SchedulerMondayOn, VCPSubFunction.SchedulerTuesdayOn, VCPSubFunction.SchedulerWednesdayOn,
            VCPSubFunction.SchedulerThursdayOn, VCPSubFunction.SchedulerFridayOn,
        };

        private static readonly VCPSubFunction[] Weekend = { VCPSubFunction.SchedulerSaturdayOn, VCPSubFunction.SchedulerSundayOn };

        private readonly DisplayControlsV2 _controls;

        internal PowerSchedulerHandler(DisplayControlsV2 controls)
        {
            _controls = controls;
        }

        public VCPErrorCode GetSchedulerDetails(string serialNumber, ref ArrayList details)
        {
            var schedule = _controls.Find(serialNumber)?.Schedule;
            if (schedule == null)
            {
                return VCPErrorCode.NotSupported;
            }
            details = new ArrayList(schedule);
            return VCPErrorCode.Success;
        }

        public bool EnableScheduler(string serialNumber, SchedulerAction action, string time, SchedulerOccurrence occurrence, DateTime? endDate, List<VCPSubFunction>? days)
        {
            var monitor = _controls.Find(serialNumber);
            if (monitor == null || !DateTime.TryParseExact(time, "hh:mmtt", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return false;
            }
            var schedule = new ArrayList { action, time, occurrence };
            if (endDate.HasValue)
            {
                schedule.Add(endDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            IEnumerable<VCPSubFunction> runDays = occurrence switch
            {
                SchedulerOccurrence.WEEKDAYS => Weekdays,
                SchedulerOccurrence.WEEKENDS => Weekend,
                SchedulerOccurrence.EVERYDAY => Weekdays.Concat(Weekend),
                SchedulerOccurrence.CUSTOM => (days ?? new List<VCPSubFunction>()).Where(d => Weekdays.Contains(d) || Weekend.Contains(d)),
                _ => Enumerable.Empty<VCPSubFunction>(),
            };
            schedule.AddRange(runDays.ToList());
            monitor.Schedule = schedule;
            return true;
        }

        public bool DisableScheduler(string serialNumber)
        {
            var monitor = _controls.Find(serialNumber);
            if (monitor?.Schedule == null)
            {
                return false;
            }
            monitor.Schedule = null;
            return true;
        }
    }
}
