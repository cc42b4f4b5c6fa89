/*
 * Cloud-related tuning values: a switch that disables cloud connectivity, a product catalog path,
 * nested dock telemetry settings, and retry, backoff, jitter, window and timeout values for
 * GraphQL and IoT connections.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class LensOptions
{
    public bool DisableCloudConnectivity { get; set; }
    public string ProductCatalogPath { get; set; } = "";
    /// <summary>
    /// Starts as a new instance, so it holds an object with default values when the nested section
    /// is absent.
    /// </summary>
    public DocksTelemetrySettingsMonitorOptions DocksTelemetrySettingsMonitor { get; set; } = new();
    public double GraphQlRetryIntervalInSeconds { get; set; } = 2;
    public int GraphQlTimeoutInSeconds { get; set; } = 15;
    public double GraphQlMaxBackoffSeconds { get; set; } = 600;
    /// <summary>
    /// 7 * 24 is 168 hours, one week.
    /// </summary>
    public double GraphQlLoginRetryWindowInHours { get; set; } = 7 * 24;
    public double GraphQlGeneralRetryWindowInHours { get; set; } = 1;
    public double GraphQlBackoffExponent { get; set; } = 2;
    public int GraphQlRetryJitterMaxMilliseconds { get; set; } = 2000;
    public int IotMaxDisconnectRetryCount { get; set; } = -1;
    public int IotBaseRetryDelaySeconds { get; set; } = 2;
    public double IotBackoffExponent { get; set; } = 2;
    public int IotMaxRetryDelaySeconds { get; set; } = 600;
    public int IotRetryJitterMaxMilliseconds { get; set; } = 1000;
    public double IotRetryWindowInHours { get; set; } = 1;
    /// <summary>
    /// Has no initializer, so it is 0 unless configured.
    /// </summary>
    public double LensMessagingLoopIntervalInSeconds { get; set; }
    public double RemoteLogDownloadTimeoutSeconds { get; set; } = 180;
    public int ManualLoginResetCloudRecoveryTimeoutMinutes { get; set; } = 5;
}
