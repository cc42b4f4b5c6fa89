using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor;

/// <summary>
/// Abstraction for Windows system events like PowerModeChanged. 
/// This allows for testable code that doesn't depend on static SystemEvents class.
/// </summary>
public interface ISystemEvents
{
    /// <summary>
    /// Occurs when the user suspends or resumes the system.
    /// </summary>
    event PowerModeChangedEventHandler? PowerModeChanged;
}
