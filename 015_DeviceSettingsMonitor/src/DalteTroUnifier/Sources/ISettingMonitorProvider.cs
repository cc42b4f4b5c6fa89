namespace LensControlService.DeviceSettingsMonitor;

/// <summary>
/// Service for configuring and creating the Device Settings Monitor
/// </summary>
internal interface ISettingMonitorProvider
{
    /// <summary>
    /// Sets up the device access collection and the Monitor class
    /// </summary>
    /// <returns>New monitor with all properties and devices set up.</returns>
    IReadOnlyCollection<SettingMonitorBase> CreateMonitors();
}
