/*
 * Whether a firmware-update run is active; NotRunning is the zero default.
 */
namespace LensControlService.Utilities;

public enum DfuRunningState
{
    NotRunning,
    Running
}
