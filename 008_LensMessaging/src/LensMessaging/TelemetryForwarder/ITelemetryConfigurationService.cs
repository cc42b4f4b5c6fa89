using LensControlService.Events;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Service responsible for managing telemetry forwarding configuration
/// </summary>
public interface ITelemetryConfigurationService
{
    /// <summary>
    /// Initialize telemetry configuration from saved configuration if available
    /// </summary>
    void InitializeFromSavedConfiguration();

    /// <summary>
    /// Process telemetry settings from a device policy update
    /// </summary>
    /// <param name="policy">The device policy update containing telemetry settings</param>
    void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy);

    /// <summary>
    /// Get the current telemetry enabled state from telemetry forwarder
    /// </summary>
    /// <returns>True if telemetry is enabled, otherwise false</returns>
    bool GetCurrentTelemetryEnabled();

    /// <summary>
    /// Get the current telemetry server URL from telemetry forwarder
    /// </summary>
    /// <returns>The telemetry server URL</returns>
    string GetCurrentTelemetryServer();
}
