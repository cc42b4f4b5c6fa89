// Stand-in for the monitor-control kit's SchedulerAction: what the power scheduler does at its time.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum SchedulerAction
    {
        ONLY_POWER_OFF,
    }
}
