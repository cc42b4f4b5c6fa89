namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// The telemetry forwarding settings ("TelemetryForwarder"), until a policy changes them.
/// </summary>
public sealed class TelemetryForwarderOptions
{
    public bool Enabled { get; set; }

    public string ServerUrl { get; set; } = "";
}
