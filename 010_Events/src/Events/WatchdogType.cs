/*
 * Distinguishes the two kinds of watchdog, LegacyHost and CallControl.
 */
namespace LensControlService.Events;
public enum WatchdogType
{
  LegacyHost,
  CallControl,
}
