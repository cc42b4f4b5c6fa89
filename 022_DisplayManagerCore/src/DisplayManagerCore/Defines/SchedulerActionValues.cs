/*
 * Maps the power scheduler action to its label and back. The reverse lookup ignores case, so
 * "power off" also finds the action.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Maps power scheduler actions to string labels.
    /// </summary>
    public static class SchedulerActionValues
    {
        public static Dictionary<SchedulerAction, string> SchedulerActionToString = new()
        {
            { SchedulerAction.ONLY_POWER_OFF, "Power Off" },
        };

        public static Dictionary<string, SchedulerAction> StringToSchedulerAction = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Power Off", SchedulerAction.ONLY_POWER_OFF },
        };
    }
}
