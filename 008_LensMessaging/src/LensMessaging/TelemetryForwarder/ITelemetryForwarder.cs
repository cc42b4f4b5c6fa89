using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Service that forwards telemetry messages to external telemetry monitoring servers
/// </summary>
public interface ITelemetryForwarder
{
    /// <summary>
    /// Forwards a telemetry message to the configured telemetry server
    /// </summary>
    /// <param name="message">The telemetry message to forward</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that completes when the forward is finished or fails silently</returns>
    Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Forwards a telemetry message asynchronously without waiting for completion
    /// </summary>
    /// <param name="message">The telemetry message to forward</param>
    /// <param name="cancellationToken">Cancellation token</param>
    void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Configures the telemetry forwarder with new settings
    /// </summary>
    /// <param name="enabled">Whether telemetry forwarding is enabled</param>
    /// <param name="serverUrl">The telemetry server URL</param>
    void Configure(bool? enabled, string serverUrl);
}
