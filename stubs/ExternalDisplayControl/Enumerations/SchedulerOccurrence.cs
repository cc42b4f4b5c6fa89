// Stand-in for the monitor-control kit's SchedulerOccurrence: how often the power scheduler runs.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum SchedulerOccurrence
    {
        NONE,
        ONCE,
        WEEKDAYS,
        WEEKENDS,
        EVERYDAY,
        CUSTOM,
    }
}
