/*
 * Names the actions a watchdog command can carry: status, start, stop or restart.
 */
namespace LensControlService.Events;
public enum WatchdogCommand
{
    Status,
    Start,
    Stop,
    Restart    
}
