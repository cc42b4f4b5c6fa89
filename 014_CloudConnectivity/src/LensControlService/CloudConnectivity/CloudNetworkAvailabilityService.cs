/*
 * Decides whether the cloud is reachable by sending HEAD requests to a healthcheck URL built from
 * configuration. It probes first in InitializeAsync and again whenever the network-change source
 * reports the internet coming back, while an internet-lost event marks the cloud unreachable
 * without probing. State changes happen under stateLock and publish CloudAvailable or
 * CloudUnavailable. WaitForAvailabilityAsync lets callers await the next change to available
 * through a TaskCompletionSource that is swapped on each such transition. Separately, a
 * CloudDiagnosticsRequested message starts one diagnostic run at a time, which resolves and then
 * HTTPS-probes a wider endpoint list, captures server certificates, logs a report per endpoint and
 * publishes CloudDiagnosticComplete.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SystemEventMonitor;
using TaskCanceledException = System.Threading.Tasks.TaskCanceledException;

namespace LensControlService.CloudConnectivity;

/// <summary>
/// Monitors cloud connectivity by probing configured endpoints and triggering events when availability changes.
/// </summary>
public sealed class CloudNetworkAvailabilityService : EventHandlingBackgroundService
{
    /// <summary>
    /// Used only for availability probes; diagnostic runs build their own client through
    /// clientFactory so they can attach a certificate callback.
    /// </summary>
    private readonly IHttpClient httpClient;
    private readonly INetworkChangeEvents networkChangeEvents;
    private readonly IHttpClientWrapperFactory clientFactory;
    private readonly IDnsWrapper dnsWrapper;
    /// <summary>
    /// Every endpoint in this list must answer for the cloud to count as available; the list is
    /// built once in the constructor.
    /// </summary>
    private readonly List<Uri> requiredEndpoints;
    /// <summary>
    /// Used only by diagnostic runs and materialized in the constructor, so the AssignedHub value
    /// and configuration entries are read once, at construction.
    /// </summary>
    private readonly IEnumerable<Uri> diagnosticEndpoints;
    /// <summary>
    /// Each of these timeouts is applied per endpoint through its own CancellationTokenSource,
    /// independent of the shutdown token.
    /// </summary>
    private readonly int diagnosticResolutionTimeoutMs;
    private readonly int diagnosticRequestTimeoutMs;
    /// <summary>
    /// A latency at or above these thresholds only adds a warning log; it never changes a
    /// diagnostic result.
    /// </summary>
    private readonly int slowResolutionThresholdMs;
    private readonly int slowRequestThresholdMs;
    /// <summary>
    /// Serializes UpdateAvailabilityState and OnInternetUnavailable, so the check of
    /// isCloudAvailable, the transition and its bus publish happen as one step.
    /// </summary>
    private readonly Lock stateLock = new();
    /// <summary>
    /// Count of one, taken without waiting, so at most one diagnostic run is active and overlapping
    /// requests are dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim diagnosticSemaphore = new(1, 1);

    /// <summary>
    /// Volatile so IsCloudAvailable and WaitForAvailabilityAsync can read it without taking
    /// stateLock.
    /// </summary>
    private volatile bool isCloudAvailable;
    /// <summary>
    /// Completed and replaced each time the state becomes available; RunContinuationsAsynchronously
    /// keeps waiters' continuations from running inline on the thread that completes it while that
    /// thread still holds stateLock.
    /// </summary>
    private TaskCompletionSource<bool> availabilityTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Read only by the log message in TransitionToUnavailable; it does not gate any transition.
    /// </summary>
    private int consecutiveFailures;
    private bool disposed;

    public CloudNetworkAvailabilityService(
        ILogger<CloudNetworkAvailabilityService> logger,
        IOptions<CloudNetworkAvailabilityOptions> options,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider,
        IBus eventBus,
        IHttpClient httpClient,
        INetworkChangeEvents networkChangeEvents,
        IKeyValueDatabase database,
        IHttpClientWrapperFactory clientFactory,
        IDnsWrapper dnsWrapper)
        : base(logger, "CloudNetworkAvailabilityService", eventBus)
    {
        // clientFactory, dnsWrapper and database are not checked here; clientFactory and
        // dnsWrapper are first used in a diagnostic run, and database is read immediately in
        // BuildDiagnosticEndpoints.
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
        ArgumentNullException.ThrowIfNull(environmentProvider, nameof(environmentProvider));
        ArgumentNullException.ThrowIfNull(httpClient, nameof(httpClient));
        ArgumentNullException.ThrowIfNull(networkChangeEvents, nameof(networkChangeEvents));

        this.httpClient = httpClient;
        this.networkChangeEvents = networkChangeEvents;
        this.clientFactory = clientFactory;
        this.dnsWrapper = dnsWrapper;

        // Option values are copied once, so changes to the options after construction are not
        // seen.
        diagnosticResolutionTimeoutMs = options.Value.DiagnosticResolutionTimeoutMs;
        diagnosticRequestTimeoutMs = options.Value.DiagnosticRequestTimeoutMs;
        slowResolutionThresholdMs = options.Value.SlowResolutionThresholdMs;
        slowRequestThresholdMs = options.Value.SlowRequestThresholdMs;

        requiredEndpoints = BuildRequiredEndpoints(configuration, environmentProvider);
        diagnosticEndpoints = BuildDiagnosticEndpoints(database, options, configuration, environmentProvider);

        // Starting unavailable means the first successful probe goes through TransitionToAvailable
        // and publishes CloudAvailable, while a failed first probe publishes nothing.
        isCloudAvailable = false;
        consecutiveFailures = 0;

        logger.LogInformation(
            "[NetworkResiliency] CloudNetworkAvailabilityService initialized. Monitoring {EndpointCount} endpoints: {Endpoints}",
            requiredEndpoints.Count,
            string.Join(", ", requiredEndpoints));

        // HandleStartCloudDiagnosticTestAsync guards against overlapping runs itself through
        // diagnosticSemaphore.
        subscription.RegisterNonBlocking<CloudDiagnosticsRequested>(HandleStartCloudDiagnosticTestAsync);
    }

    /// <summary>
    /// Gets a value indicating whether the cloud is currently available.
    /// </summary>
    public bool IsCloudAvailable => isCloudAvailable;

    /// <summary>
    /// Initializes the service by subscribing to network change events and performing an initial probe.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService starting (event-driven mode, no polling)...");

        // Subscribe to network change events instead of polling
        networkChangeEvents.InternetAvailable += OnInternetAvailableAsync;
        // Subscribing before the initial probe means a network change during that probe still
        // triggers its own probe or transition.
        networkChangeEvents.InternetUnavailable += OnInternetUnavailable;

        // Perform initial probe on startup
        await ProbeAndUpdateAvailabilityAsync(gracefulShutdownToken);
    }

    /// <summary>
    /// Probes endpoints and updates availability state.
    /// </summary>
    private async Task ProbeAndUpdateAvailabilityAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If ProbeEndpointsAsync throws, UpdateAvailabilityState is skipped and the previous
            // state stays as it was; the catch only logs.
            UpdateAvailabilityState(await ProbeEndpointsAsync(cancellationToken));
            logger.LogInformation("[NetworkResiliency] Probe completed, cloud available: {IsAvailable}", isCloudAvailable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[NetworkResiliency] Error during probe, assuming cloud unavailable");
        }
    }

    /// <summary>
    /// Shuts down the service.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribe from network change events
        networkChangeEvents.InternetAvailable -= OnInternetAvailableAsync;
        networkChangeEvents.InternetUnavailable -= OnInternetUnavailable;

        logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService shutdown complete");
    }

    /// <summary>
    /// Probes all configured endpoints to determine cloud availability.
    /// </summary>
    /// <param name="cancellationToken">Token to monitor for cancellation.</param>
    /// <returns>True if all endpoints respond successfully, false otherwise.</returns>
    private async Task<bool> ProbeEndpointsAsync(CancellationToken cancellationToken)
    {
        // No usable required endpoint (the configuration key missing, blank or not a valid URI)
        // makes every probe report available.
        if (requiredEndpoints.Count == 0)
        {
            logger.LogWarning("[NetworkResiliency] No required endpoints configured, assuming cloud is available");
            return true;
        }

        // Probes run one after another and stop at the first failure, so with endpoints A and B,
        // an unreachable A means B is never contacted.
        foreach (var endpoint in requiredEndpoints)
        {
            var isReachable = await ProbeEndpointAsync(endpoint, cancellationToken);

            // ALL endpoints must be reachable for cloud to be considered available
            if (!isReachable)
            {
                logger.LogDebug("[NetworkResiliency] Endpoint {Endpoint} is not reachable, cloud considered unavailable", endpoint);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Probes a single endpoint to determine if it's reachable.
    /// </summary>
    /// <param name="endpoint">The endpoint to probe.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation.</param>
    /// <returns>True if the endpoint is reachable, false otherwise.</returns>
    private async Task<bool> ProbeEndpointAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // HEAD asks for headers only, so a reachable endpoint costs no response body.
            using var request = new HttpRequestMessage(HttpMethod.Head, endpoint);

            using var response = await httpClient.SendAsync(request, cancellationToken);
            // Any response (even error status codes) indicates reachability
            return true;
        }
        catch (HttpRequestException)
        {
            // Network error or DNS failure
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeout
            return false;
        }
        catch (InvalidOperationException ex)
        {
            logger.LogDebug(ex, "[NetworkResiliency] Invalid operation when probing endpoint {Endpoint}", endpoint);
            return false;
        }
        catch (Exception ex)
        {
            // Every exception ends in false, including cancellation through the caller's own
            // token, which skips the filtered catch above and lands here.
            logger.LogDebug(ex, "[NetworkResiliency] Unexpected error probing endpoint {Endpoint}", endpoint);
            return false;
        }
    }

    /// <summary>
    /// Updates the availability state based on probe result.
    /// </summary>
    /// <param name="probeSuccessful">True if probe was successful, false otherwise.</param>
    private void UpdateAvailabilityState(bool probeSuccessful)
    {
        // The lock is held across the transitions, so the bus publish inside them also runs under
        // it.
        using var lockScope = stateLock.EnterScope();
        if (probeSuccessful)
        {
            // Probe succeeded - cloud is reachable
            consecutiveFailures = 0;
            logger.LogTrace("[NetworkResiliency] Probe successful");

            // If we were unavailable, transition to available
            if (!isCloudAvailable)
            {
                TransitionToAvailable();
            }
        }
        else
        {
            // Probe failed - cloud may be unreachable
            consecutiveFailures++;
            logger.LogTrace("[NetworkResiliency] Probe failed");

            // If we were available, transition to unavailable
            if (isCloudAvailable)
            {
                TransitionToUnavailable();
            }
        }
    }

    /// <summary>
    /// Transitions the cloud state to available and signals waiters.
    /// </summary>
    private void TransitionToAvailable()
    {
        logger.LogInformation("[NetworkResiliency] Cloud is now AVAILABLE");
        isCloudAvailable = true;
        consecutiveFailures = 0;

        // Atomically swap to a new TCS and complete the old one so no waiter can capture a stale instance.
        var pendingWaiters = Interlocked.Exchange(ref availabilityTcs,
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Waiters woken here check isCloudAvailable themselves, since the state may already have
        // changed again by the time they run.
        pendingWaiters.TrySetResult(true);

        // CloudAvailable is published only on a transition, never for a repeated success.
        subscription.Publish(new CloudAvailable());
    }

    /// <summary>
    /// Transitions the cloud state to unavailable.
    /// </summary>
    private void TransitionToUnavailable()
    {
        // Because a success resets the counter, the first failure after being available logs 1
        // here.
        logger.LogWarning("[NetworkResiliency] Cloud is now UNAVAILABLE (after {ConsecutiveFailures} consecutive failures)", consecutiveFailures);
        isCloudAvailable = false;
        subscription.Publish(new CloudUnavailable());
    }

    /// <summary>
    /// Waits for cloud availability with a timeout.
    /// </summary>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation.</param>
    /// <returns>True if cloud became available within timeout, false if timeout occurred.</returns>
    public async Task<bool> WaitForAvailabilityAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Check current state first
        if (isCloudAvailable)
        {
            return true;
        }

        // The fast path above returns without logging or allocating a token source.
        logger.LogDebug("[NetworkResiliency] Waiting for cloud availability (timeout: {Timeout})", timeout);

        // Wait for state change with timeout
        try
        {
            // Linking means either the caller's token or the timeout ends the wait;
            // Timeout.InfiniteTimeSpan makes CancelAfter wait without limit.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            // Waits on whichever completion source is current at this moment; it completes on the
            // next transition to available, or is cancelled by Dispose, which surfaces as
            // OperationCanceledException.
            await availabilityTcs.Task.WaitAsync(cts.Token);

            // The state can flip back to unavailable before this continuation runs, so the flag is
            // read again rather than trusting the wake-up.
            if (!isCloudAvailable)
            {
                // state changed to unavailable
                logger.LogDebug("[NetworkResiliency] Cloud state changed after wait, rechecking...");
                return false;
            }

            logger.LogDebug("[NetworkResiliency] Cloud became available");
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the timeout or a disposal-time cancellation, both reported as
            // false, from the caller's own cancellation, which is rethrown below.
            logger.LogDebug("[NetworkResiliency] Timeout waiting for cloud availability");
            return false;
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("[NetworkResiliency] Wait for cloud availability cancelled");
            throw; // Propagate caller's cancellation
        }
    }

    /// <summary>
    /// Builds the healthcheck URL list used by ProbeEndpointsAsync; entries that are blank or do
    /// not parse are dropped.
    /// </summary>
    private static List<Uri> BuildRequiredEndpoints(IConfiguration configuration, IEnvironmentProvider environmentProvider)
    {
        // Only the AuthAudience entry of the current environment's section is used, so the list
        // has at most one URI.
        var endpoints = new List<string?>
        {
            // This endpoint should be sufficient to determine if the service can connect to the cloud
            configuration["Lens:" + environmentProvider.Lens + ":AuthAudience"],
        };

        return endpoints
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint))
            .Select(endpoint =>
            {
                try
                {
                    // Ensure endpoint has proper URL format and append /healthcheck
                    var endpointString = endpoint!.TrimEnd('/') + "/";
                    var baseUri = new Uri(endpointString);
                    return new Uri(baseUri, "healthcheck");
                }
                catch (UriFormatException)
                {
                    // A value that is not an absolute URI, such as one without a scheme, is
                    // silently dropped here.
                    return null;
                }
            })
            .Where(uri => uri != null)
            .Cast<Uri>()
            .ToList();
    }

    /// <summary>
    /// Each diagnostic stage returns a modified copy through "with"; the defaults let the report
    /// print every field even for endpoints that failed an earlier stage.
    /// </summary>
    private record EndpointDiagnosticResult
    {
        public required Uri Endpoint { get; init; }
        public string Hostname { get; init; } = "";
        public IEnumerable<string> ResolvedAddresses { get; init; } = [];
        public string CertSubject { get; init; } = "";
        public string CertIssuer { get; init; } = "";
        public string CertValidFrom { get; init; } = "";
        public string CertValidTo { get; init; } = "";
        public string RequestException { get; init; } = "";
        public bool ResolutionSucceeded { get; init; } = false;
        public double ResolutionLatencyMs { get; init; }
        public bool RequestResponded { get; init; } = false;
        public double RequestLatencyMs { get; init; } = 0;
    }

    private static string GetEndpointURI(string? endpointSetting)
    {
        if (string.IsNullOrWhiteSpace(endpointSetting))
        {
            return "";
        }

        if (!endpointSetting.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            endpointSetting = $"https://{endpointSetting}";
        }

        return endpointSetting;
    }

    private static IEnumerable<Uri> BuildDiagnosticEndpoints(IKeyValueDatabase database, IOptions<CloudNetworkAvailabilityOptions> options, IConfiguration configuration, IEnvironmentProvider environmentProvider)
    {
        // Four fixed sources: the AssignedHub value from the key-value database, the environment's
        // GraphQlEndPoint and LoginSilica entries, and the GlobalDeviceEndpoint entry.
        var hosts = new List<string>(4)
        {
            GetEndpointURI(database.Read("AssignedHub")),
            GetEndpointURI(configuration["Lens:" + environmentProvider.Lens + ":GraphQlEndPoint"]),
            GetEndpointURI(configuration["Lens:" + environmentProvider.Lens + ":LoginSilica"]),
            GetEndpointURI(configuration["Lens:GlobalDeviceEndpoint"]),
        };
        
        // Extra endpoints from options go through the same scheme normalization.
        hosts.AddRange(options.Value.AdditionalDiagnosticEndpoints.Select(GetEndpointURI));

        // Blank and unparsable entries are dropped but duplicates are kept; duplicate hosts are
        // each probed and share one captured certificate, since certificates are keyed by host.
        return [.. hosts
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host =>
            {
                try
                {
                    return new Uri(host!);
                }
                catch (UriFormatException)
                {
                    return null;
                }
            })
            .Where(uri => uri != null)
            .Cast<Uri>()];
    }

    /// <summary>
    /// Handles the InternetAvailable event from NetworkChangeEvents.
    /// Probes cloud endpoints to confirm actual cloud reachability.
    /// </summary>
    private async void OnInternetAvailableAsync(object? sender, EventArgs e)
    {
        // As an async void handler, any exception escaping it would not reach the event source, so
        // everything is caught here.
        try
        {
            logger.LogInformation("[NetworkResiliency] Internet available event received, probing cloud endpoints...");
            // gracefulShutdownToken belongs to the base class; a cancelled token makes the probe
            // report failure through ProbeEndpointAsync's general catch.
            await ProbeAndUpdateAvailabilityAsync(gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[NetworkResiliency] Error probing cloud endpoints after internet became available");
        }
    }

    /// <summary>
    /// Handles the InternetUnavailable event from NetworkChangeEvents.
    /// Immediately marks cloud as unavailable without probing.
    /// </summary>
    private void OnInternetUnavailable(object? sender, EventArgs e)
    {
        logger.LogInformation("[NetworkResiliency] Internet unavailable event received, immediately marking cloud as unavailable");

        using var lockScope = stateLock.EnterScope();
        // Set to 1 rather than incremented, so the log in TransitionToUnavailable reports a single
        // failure for this event.
        consecutiveFailures = 1;

        // If the cloud is already unavailable, nothing is published.
        if (isCloudAvailable)
        {
            TransitionToUnavailable();
        }
    }

    private async Task<EndpointDiagnosticResult> TestEndpointHTTPS(IHttpClient sslLoggingClient, EndpointDiagnosticResult resolutionResult)
    {
        // A failed resolution skips the HTTPS step, leaving RequestResponded false and
        // RequestLatencyMs at 0.
        if (!resolutionResult.ResolutionSucceeded)
        {
            return resolutionResult;
        }

        try
        {
            using var requestCancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(diagnosticRequestTimeoutMs));
            // Wall-clock time from DateTime.UtcNow; the latency below is taken after the log call,
            // so it includes that call.
            var stopwatch = DateTime.UtcNow;
            using var request = new HttpRequestMessage(HttpMethod.Head, resolutionResult.Endpoint);
            using var response = await sslLoggingClient.SendAsync(request, requestCancel.Token);
            
            logger.LogInformation("[CloudDiagnosticTest] Https response received for {endpoint}", resolutionResult.Endpoint);

            var requestLatency = (DateTime.UtcNow - stopwatch).TotalMilliseconds;
            
            if (requestLatency >= slowRequestThresholdMs)
            {
                logger.LogWarning("[CloudDiagnosticTest] Slow HTTPS request handling for {endpoint} ({requestDuration}ms)", 
                    resolutionResult.Endpoint, requestLatency);
            }

            return resolutionResult with
            {
                RequestResponded = true,
                RequestLatencyMs = requestLatency
            };
        }
        catch (Exception ex)
        {
            // Timeouts, connection errors and handshakes rejected by the certificate callback all
            // end here, recorded as no response plus the exception message.
            logger.LogInformation(ex, "[CloudDiagnosticTest] Error probing endpoint {Endpoint} for SSL certificate logging", resolutionResult.Endpoint);
            
            return resolutionResult with
            {
                RequestResponded = false,
                RequestException = ex.Message
            };
        }
    }

    private Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> GetServerCertificateLoggingCallback(ConcurrentDictionary<string, X509Certificate2> certificates)
    {
        return (requestMessage, certificate, chain, sslErrors) =>
        {
            // Keyed by the request's host, which matches Uri.Host used for
            // EndpointDiagnosticResult.Hostname, so the lookup after the HTTPS stage finds it.
            var requestingHostName = requestMessage.RequestUri?.Host ?? "unknown";

            if (certificate != null)
            {
                // The multi-line text is built only when Information logging is enabled.
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var logOutput = new StringBuilder(250);
                    logOutput.AppendFormat("[CloudDiagnosticTest] Remote endpoint certificate from {0}", requestingHostName);
                    logOutput.AppendFormat("\r\n\tEffective date: {0}", certificate.GetEffectiveDateString());
                    logOutput.AppendFormat("\r\n\tExp date: {0}", certificate.GetExpirationDateString());
                    logOutput.AppendFormat("\r\n\tIssuer: {0}", certificate.Issuer);
                    logOutput.AppendFormat("\r\n\tSubject: {0}", certificate.Subject);
                    logger.LogInformation(logOutput.ToString());
                }

                // Stored before the validity decision, so certificates that fail validation still
                // appear in the report; a later handshake with the same host replaces the stored
                // one.
                certificates.AddOrUpdate(requestingHostName, certificate, (key, oldCert) => certificate);
            }
            else
            {
                logger.LogInformation("[CloudDiagnosticTest] No remote certificate received from {host}", requestingHostName);
                // With no certificate the connection is rejected and nothing is stored for this
                // host.
                return false;
            }

            logger.LogInformation("[CloudDiagnosticTest] Certificate errors from {host}: {sslErrors}", requestingHostName, sslErrors);

            // Accepts only when there are no policy errors; otherwise the handshake fails and
            // TestEndpointHTTPS records the resulting exception.
            return sslErrors == SslPolicyErrors.None;
        };
    }

    private async Task<EndpointDiagnosticResult> TestEndpointResolution(EndpointDiagnosticResult initialResult)
    {
        var host = initialResult.Hostname;

        try
        {
            using var requestCancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(diagnosticResolutionTimeoutMs));
            var stopwatch = DateTime.UtcNow;
            // The timeout token is passed to the DNS call itself, so a slow lookup ends in
            // TaskCanceledException below.
            var addresses = await dnsWrapper.GetHostAddressesAsync(host, requestCancel.Token);
            var queryDuration = (DateTime.UtcNow - stopwatch).TotalMilliseconds;

            logger.LogInformation("[CloudDiagnosticTest] DNS resolution for {host} returned {count} addresses: {hostAddresses}", host, addresses.Length, string.Join(", ", addresses));

            if (queryDuration >= slowResolutionThresholdMs)
            {
                logger.LogWarning("[CloudDiagnosticTest] Slow DNS resolution for {host} ({queryDuration}ms)", host, queryDuration);
            }

            // Zero addresses count as a failed resolution, which makes TestEndpointHTTPS skip the
            // endpoint.
            return initialResult with
            {    
                ResolutionSucceeded = addresses.Length > 0,
                ResolvedAddresses = addresses.Select(ip => ip.ToString()),
                ResolutionLatencyMs = queryDuration
            };
        }
        catch (TaskCanceledException)
        {
            // The reported latency is the configured timeout, not a measured duration.
            logger.LogInformation("[CloudDiagnosticTest] DNS resolution for {host} timed out after {diagnosticResolutionTimeoutMs}ms", host, diagnosticResolutionTimeoutMs);

            return initialResult with
            {
                ResolutionSucceeded = false,
                ResolutionLatencyMs = diagnosticResolutionTimeoutMs
            };
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "[CloudDiagnosticTest] DNS resolution failed for {host}", host);

            // Other failures keep ResolutionSucceeded false and store the message in
            // RequestException, which the report prints as the request exception.
            return initialResult with 
            {
                RequestException = ex.Message,
            };
        }
    }

    private void RecordDiagnosticResults(IEnumerable<EndpointDiagnosticResult> endpointDiagnosticResults)
    {
        // Writes one log entry per endpoint; fields of stages that were skipped print their
        // defaults, such as empty strings and 0ms.
        foreach (var result in endpointDiagnosticResults)
        {
            var logOutput = new StringBuilder(750);
            logOutput.AppendFormat("[CloudDiagnosticTest] Diagnostic result for {0} (host: {1}):", result.Endpoint.ToString(), result.Hostname);
            logOutput.AppendFormat("\r\n\tDNS resolution succeeded: {0}", result.ResolutionSucceeded);
            logOutput.AppendFormat("\r\n\tDNS resolution latency: {0}ms", result.ResolutionLatencyMs);
            logOutput.AppendFormat("\r\n\tResolved addresses: {0}", string.Join(", ", result.ResolvedAddresses));
            logOutput.AppendFormat("\r\n\tHTTPS response received: {0}", result.RequestResponded);
            logOutput.AppendFormat("\r\n\tHTTPS request latency: {0}ms", result.RequestLatencyMs);
            logOutput.AppendFormat("\r\n\tCertificate subject: {0}", result.CertSubject);
            logOutput.AppendFormat("\r\n\tCertificate issuer: {0}", result.CertIssuer);
            logOutput.AppendFormat("\r\n\tCertificate valid from: {0}", result.CertValidFrom);
            logOutput.AppendFormat("\r\n\tCertificate valid to: {0}", result.CertValidTo);
            logOutput.AppendFormat("\r\n\tRequest exception: {0}", string.IsNullOrWhiteSpace(result.RequestException) ? "None" : result.RequestException);

            logger.LogInformation(logOutput.ToString());
        }
    }

    /// <summary>
    /// Handles cloud diagnostic test requests.
    /// Issues DNS and HTTPS requests against configured cloud endpoints and logs the results.
    /// </summary>
    private async Task HandleStartCloudDiagnosticTestAsync(CloudDiagnosticsRequested message)
    {
        // A zero timeout makes this a try-acquire; a busy run returns before the try block, so a
        // dropped request gets no CloudDiagnosticComplete and releases nothing.
        if (!await diagnosticSemaphore.WaitAsync(TimeSpan.Zero))
        {
            logger.LogInformation("[CloudDiagnosticTest] Received StartCloudDiagnosticTest message while another diagnostic test is ongoing, ignoring this request");
            return;
        }

        try
        {
            if (diagnosticEndpoints.Any() != true)
            {
                logger.LogWarning("[CloudDiagnosticTest] Unable to run cloud diagnostic test as no remote endpoints are defined");
                return;
            }

            logger.LogInformation("[CloudDiagnosticTest] Received StartCloudDiagnosticTest message, performing diagnostic probe...");

            // Lazy projection, enumerated once by the Select below.
            var initialResults = diagnosticEndpoints.Select(e => new EndpointDiagnosticResult
            {
                Endpoint = e,
                Hostname = e.Host
            });

            logger.LogInformation("[CloudDiagnosticTest] Testing name resolution...");

            // All resolutions run concurrently, each with its own timeout; Task.WhenAll keeps
            // results in endpoint order.
            var resolutionResults = await Task.WhenAll(initialResults.Select(TestEndpointResolution));

            logger.LogInformation("[CloudDiagnosticTest] Probing remote endpoints over HTTPS...");

            // Filled by the validation callback during TLS handshakes, keyed by host name.
            var certificates = new ConcurrentDictionary<string, X509Certificate2>();

            // A fresh handler per run ties the callback and the certificate dictionary to this
            // run; the using declarations dispose the client before the handler.
            using var sslLoggingHandler = new HttpClientHandler();
            sslLoggingHandler.ServerCertificateCustomValidationCallback = GetServerCertificateLoggingCallback(certificates);
            using var sslLoggingClient = clientFactory.CreateClient(sslLoggingHandler);

            // HTTPS probes run concurrently over one shared client, and certificates are merged in
            // by host name only after all of them finish.
            var diagnosticResults = (await Task.WhenAll(resolutionResults.Select(res => TestEndpointHTTPS(sslLoggingClient, res)))).Select(httpsResult =>
            {
                if (certificates.TryGetValue(httpsResult.Hostname, out var cert))
                {
                    return httpsResult with
                    {
                        CertSubject = cert.Subject,
                        CertIssuer = cert.Issuer,
                        CertValidFrom = cert.GetEffectiveDateString(),
                        CertValidTo = cert.GetExpirationDateString()
                    };
                }
                else
                {
                    logger.LogInformation("[CloudDiagnosticTest] No HTTPS certificate found for {hostname}", httpsResult.Hostname);
                    return httpsResult;
                }

            }).ToList();

            logger.LogInformation("[CloudDiagnosticTest] Diagnostic probe completed, recording test output to logs:");

            RecordDiagnosticResults(diagnosticResults);
        }
        catch (Exception ex)
        {
            // A failure anywhere in the run is logged and the report is skipped; the finally block
            // still runs.
            logger.LogInformation(ex, "[CloudDiagnosticTest] Test failed with error: ");
        }
        finally
        {
            // Published in finally, so the requester hears completion after success, failure or an
            // empty endpoint list; the semaphore is released last.
            subscription.Publish(new CloudDiagnosticComplete());
            diagnosticSemaphore.Release();
        }
    }

    /// <summary>
    /// Releases the unmanaged resources and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated calls do nothing here, while the base class is still called
        // every time.
        if (!disposed && disposing)
        {
            // Pending waiters see cancellation, and WaitForAvailabilityAsync turns that into false
            // unless their own token was cancelled.
            availabilityTcs?.TrySetCanceled();
            diagnosticSemaphore?.Dispose();

            disposed = true;
        }

        base.Dispose(disposing);
    }
}
