using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps power scheduler occurrences to string labels, and the scheduler days to the codes that make up
    /// the "Display Scheduler Days" value (e.g. "MonWedFri").
    /// </summary>
    public static class SchedulerOccurrenceValues
    {
        public static Dictionary<SchedulerOccurrence, string> SchedulerOccurrenceToString = new()
        {
            { SchedulerOccurrence.NONE, "Never" },
            { SchedulerOccurrence.ONCE, "Once" },
            { SchedulerOccurrence.WEEKDAYS, "Weekdays" },
            { SchedulerOccurrence.WEEKENDS, "Weekends" },
            { SchedulerOccurrence.EVERYDAY, "Everyday" },
            { SchedulerOccurrence.CUSTOM, "Custom" },
        };

        public static Dictionary<string, SchedulerOccurrence> StringToSchedulerOccurrence = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Never", SchedulerOccurrence.NONE },
            { "Once", SchedulerOccurrence.ONCE },
            { "Weekdays", SchedulerOccurrence.WEEKDAYS },
            { "Weekends", SchedulerOccurrence.WEEKENDS },
            { "Everyday", SchedulerOccurrence.EVERYDAY },
            { "Custom", SchedulerOccurrence.CUSTOM },
        };

        /// <summary>
        /// The day on which the scheduler runs, to its code.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> SchedulerOccurrenceDayMap = new()
        {
            { VCPSubFunction.SchedulerMondayOn, "Mon" },
            { VCPSubFunction.SchedulerTuesdayOn, "Tue" },
            { VCPSubFunction.SchedulerWednesdayOn, "Wed" },
            { VCPSubFunction.SchedulerThursdayOn, "Thu" },
            { VCPSubFunction.SchedulerFridayOn, "Fri" },
            { VCPSubFunction.SchedulerSaturdayOn, "Sat" },
            { VCPSubFunction.SchedulerSundayOn, "Sun" },
        };

        /// <summary>
        /// A day code to the day on which the scheduler runs.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> SchedulerOccurrenceDayMapInverse = new()
        {
            { "Mon", VCPSubFunction.SchedulerMondayOn },
            { "Tue", VCPSubFunction.SchedulerTuesdayOn },
            { "Wed", VCPSubFunction.SchedulerWednesdayOn },
            { "Thu", VCPSubFunction.SchedulerThursdayOn },
            { "Fri", VCPSubFunction.SchedulerFridayOn },
            { "Sat", VCPSubFunction.SchedulerSaturdayOn },
            { "Sun", VCPSubFunction.SchedulerSundayOn },
        };

        /// <summary>
        /// The day on which the scheduler runs, to the same day on which it does not.
        /// </summary>
        public static Dictionary<VCPSubFunction, VCPSubFunction> SchedulerOccurrenceDayMapOnOff = new()
        {
            { VCPSubFunction.SchedulerMondayOn, VCPSubFunction.SchedulerMondayOff },
            { VCPSubFunction.SchedulerTuesdayOn, VCPSubFunction.SchedulerTuesdayOff },
            { VCPSubFunction.SchedulerWednesdayOn, VCPSubFunction.SchedulerWednesdayOff },
            { VCPSubFunction.SchedulerThursdayOn, VCPSubFunction.SchedulerThursdayOff },
            { VCPSubFunction.SchedulerFridayOn, VCPSubFunction.SchedulerFridayOff },
            { VCPSubFunction.SchedulerSaturdayOn, VCPSubFunction.SchedulerSaturdayOff },
            { VCPSubFunction.SchedulerSundayOn, VCPSubFunction.SchedulerSundayOff },
        };
    }
}
