/*
 * Connects the lens device client to a cloud hub and keeps retrying until it succeeds or is
 * canceled. Each attempt builds a symmetric-key security provider and an authentication method. It
 * then reads the hub name cached in the key-value database under "AssignedHub". Only when no hub
 * is cached does it ask the device registration service for one, saving any hub returned.
 * SetupDeviceClientAsync then initializes the client against that hub, attaches the status handler
 * and sends a test message. A failed attempt clears the cached hub, raises Failed and waits
 * retryInterval. Cancellation always ends in OperationCanceledException.
 */
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Interfaces.Database;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using System.Net;

namespace LensControlService.LensMessaging;

internal sealed class DeviceClientInitializer
{
    private readonly ILogger<DeviceClientInitializer> logger;
    private readonly IDeviceRegistration deviceRegistration;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IKeyValueDatabase database;
    /// <summary>
    /// Pause between failed attempts; five seconds when the constructor gets null.
    /// </summary>
    private readonly TimeSpan retryInterval;

    /// <summary>
    /// Raised with the exception message after each failed attempt, but not when the failure comes
    /// with cancellation.
    /// </summary>
    public event Action<string>? Failed;

    public DeviceClientInitializer(ILogger<DeviceClientInitializer> logger, IDeviceRegistration deviceRegistration,
        ILensDeviceClient lensDeviceClient, IKeyValueDatabase database, TimeSpan? retryInterval = null)
    {
        this.logger = logger;
        this.deviceRegistration = deviceRegistration;
        this.lensDeviceClient = lensDeviceClient;
        this.database = database;
        this.retryInterval = retryInterval ?? TimeSpan.FromSeconds(5);
    }

    public async Task InitializeDeviceClientAsync(string idScope, string? mtrDeviceId, string? mtrDeviceKey,
        ConnectionStatusChangesHandler handler, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The device key is passed as both primary and secondary key; the provider is
                // disposed at the end of each attempt.
                using var sasKey = new SecurityProviderSymmetricKey(mtrDeviceId!, mtrDeviceKey!, mtrDeviceKey);
                var sasToken = deviceRegistration.GetAuthenticationMethod(mtrDeviceId!, sasKey);
                var savedHub = database.Read("AssignedHub");
                logger.LogInformation("Client initialization for deviceId: {MtrDeviceId} idScope: {IdScope} isKeySet: {IsKeySet} saved IoThub: {AssignedHub}", 
                    mtrDeviceId, idScope, !string.IsNullOrEmpty(mtrDeviceKey), savedHub);
                // A cached hub skips registration entirely, so later starts reconnect straight to
                // the saved hub.
                if (string.IsNullOrWhiteSpace(savedHub))
                {
                    var result = await deviceRegistration.CreateDeviceRegistration(idScope, sasKey);
                    logger.LogInformation("DPS registration result: {DeviceId} hub: {AssignedHub}", result.DeviceId, result.AssignedHub);
                    cancellationToken.ThrowIfCancellationRequested();
                    // When registration returns no hub, nothing is saved and the connection
                    // attempt goes ahead with the value read earlier.
                    if (result.AssignedHub != null)
                    {
                        savedHub = result.AssignedHub;
                        database.Save("AssignedHub", savedHub);
                    }
                }

                logger.LogInformation("Connecting to iothub: {AssignedHub}", savedHub);
                await SetupDeviceClientAsync(savedHub, sasToken, handler, cancellationToken);

                logger.LogInformation("Finished device client initialization");
                return;
            }
            catch (Exception exception)
            {
                // Canceled attempts leave the loop without deleting the cached hub or raising
                // Failed.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                logger.LogError(exception, "Device client initialization failed");
                // Dropping the cached hub makes the next attempt register again and pick up a
                // possibly different hub instead of retrying a stale one.
                database.Delete("AssignedHub");
                Failed?.Invoke(exception.Message);
            }

            try
            {
                // A canceled delay throws; the catch turns that into leaving the loop.
                await Task.Delay(retryInterval, cancellationToken);
            }
            catch (Exception)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }
        // Both cancellation paths end here, so callers see OperationCanceledException rather than
        // the exception that caused the last failure.
        var message = "Canceled device client initialization";
        logger.LogInformation(message);
        throw new OperationCanceledException(message);
    }

    private async Task SetupDeviceClientAsync(string assignedHub, IAuthenticationMethod authenticationMethod,
        ConnectionStatusChangesHandler handler, CancellationToken cancellationToken)
    {
        LogIoTHubWebProxy(assignedHub);
        // The client must be initialized before the handler is attached and the message is sent.
        await lensDeviceClient.InitializeAsync(assignedHub, authenticationMethod);

        lensDeviceClient.SetConnectionStatusChangesHandler(handler);

        string message = "testMessageToLens";
        // If this send throws, the whole attempt counts as failed and goes through the retry path.
        await lensDeviceClient.SendMessageAsync(message, cancellationToken);
    }

    private void LogIoTHubWebProxy(string hub)
    {
        IWebProxy webProxy = global::System.Net.WebRequest.DefaultWebProxy;
        if (logger.IsEnabled(LogLevel.Information))
        {
            if (webProxy == null)
            {
                logger.LogInformation("{Hub}: No web proxy configured", hub);
            }
            else
            {
                Uri? proxyUri = webProxy.GetProxy(new Uri($"https://{hub}"));
                string proxyInfo = proxyUri == null ? "direct access (no proxy)" : $"'{proxyUri}'";
                logger.LogInformation("Web proxy to '{Hub}': {ProxyUrl}", hub, proxyInfo);
            }
        }
    }
}
