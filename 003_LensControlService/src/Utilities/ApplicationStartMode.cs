/*
 * Start-mode flags that combine by bit; None is 0, and OnAdmin | SingleInstance is 6.
 */
namespace LensControlService.Utilities.ProcessWatcher;

[Flags]
public enum ApplicationStartMode
{
    None = 0,
    OnKiosk = 1,
    OnAdmin = 2,
    SingleInstance = 4,
    System = 8
}
