/*
 * Posts messages as JSON to a server that can be changed while the service runs. The enabled flag
 * and the URL are volatile fields that Configure may replace while forwards are in flight.
 * BeginForwardTelemetryAsync fires a forward and does not wait for it. Failures other than
 * cancellation are only logged, so a send never throws to its caller.
 */
using System.Net.Http.Json;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Posts a copy of each message sent to the Lens cloud, as JSON, to the telemetry server when forwarding is on.
/// A failed forward is logged and dropped.
/// </summary>
public sealed class TelemetryForwarder(ILogger<TelemetryForwarder> logger, IOptions<TelemetryForwarderOptions> options, IHttpClient httpClient)
    : ITelemetryForwarder
{
    private volatile bool enabled = options.Value.Enabled;
    private volatile string serverUrl = options.Value.ServerUrl;

    public async Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
    {
        // Read once so that the check and the request use the same URL even if Configure replaces
        // it in between.
        string server = this.serverUrl;
        if (!this.enabled || string.IsNullOrWhiteSpace(server))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, server)
            {
                Content = JsonContent.Create(message, message.GetType(), options: DefaultJsonOptions.Serialize),
            };
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws into the catch below and is logged like a network error.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Forwarding telemetry to {Server} failed", server);
        }
    }

    public void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
    {
        // The task is discarded; because the forward catches every exception except cancellation,
        // only a cancelled forward ends the task with an exception.
        _ = this.ForwardTelemetryAsync(message, cancellationToken);
    }

    public void Configure(bool? enabled, string serverUrl)
    {
        // A null flag keeps the current state, while a null URL becomes empty, which stops sending
        // because of the whitespace check above.
        this.enabled = enabled ?? this.enabled;
        this.serverUrl = serverUrl ?? "";
        logger.LogInformation("Telemetry forwarding {State} to {Server}", this.enabled ? "on" : "off", this.serverUrl);
    }
}
