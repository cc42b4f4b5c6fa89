/*
 * Abstract base for registering the application as a device with the cloud. SetSystemInformation
 * stores the system data, copies its name and application id, and releases a wait handle.
 * RegisterApplicationDeviceAsync blocks on that handle before calling the subclass's
 * RegisterApplicationAsync, so registration cannot start before system information arrives.
 * Subclasses pass the cloud response to HandleAppRegistrationResponse, which throws on failure or
 * stores the id scope, device id and key. Failures other than cancellation raise Failed and are
 * rethrown.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using Microsoft.Extensions.Logging;
using System.Text;
using Destructurama.Attributed;

namespace LensControlService.LensMessaging;

internal abstract class ApplicationDeviceRegistrant : IDisposable
{
    /// <summary>
    /// Starts unsignaled and is never reset, so after the first SetSystemInformation no later
    /// registration waits.
    /// </summary>
    private readonly ManualResetEventSlim systemInformationReady = new(false);
    private SystemInformationData systemInformation = new();

    private bool disposed = false;
    protected string systemName = "";

    protected readonly ILogger<ApplicationDeviceRegistrant> Logger; // Inject ILogger

    protected readonly IGraphQlQuery GraphQlQuery; // Inject GraphQL client

    /// <summary>
    /// Holds the application id from the system information until a successful registration
    /// response replaces it.
    /// </summary>
    public string DeviceId { get; protected set; } = "";

    /// <summary>
    /// Destructurama masks this value when the object is destructured into a log.
    /// </summary>
    [LogMasked]
    public string DeviceKey { get; protected set; } = "";
    
    public string IdScope { get; protected set; } = "";

    public string RegistrantVersion { get; set; } = "";

    public event Action<string>? Failed;

    public ApplicationDeviceRegistrant(ILogger<ApplicationDeviceRegistrant> logger, IGraphQlQuery graphQlQuery)
    {
        Logger = logger;
        GraphQlQuery = graphQlQuery;
    }

    public void SetSystemInformation(SystemInformationData systemInformationData)
    {
        systemInformation = systemInformationData;
        systemName = systemInformation.SystemName;
        DeviceId = systemInformation.ApplicationId;
        systemInformationReady.Set();
    }

    public async Task<string> RegisterApplicationDeviceAsync(CancellationToken cancellationToken)
    {
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Started registering application to Lens Cloud");
        }

        try
        {
            // Blocks the calling thread synchronously; a canceled token makes Wait throw
            // OperationCanceledException, which the first catch handles.
            systemInformationReady.Wait(cancellationToken); 
            cancellationToken.ThrowIfCancellationRequested();

            var tenantId = await RegisterApplicationAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Finished registering application to Lens Cloud, tenant id: {TenantId}", tenantId);
            }

            return tenantId;
        }
        catch (OperationCanceledException)
        {
            var message = "Canceled registering application to Lens Cloud";
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation(message);
            }

            throw;
        }
        catch (Exception exception)
        {
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(exception, "Registering application to Lens Cloud failed");
            }

            Failed?.Invoke(exception.Message);
            throw;
        }
    }

    protected abstract Task<string> RegisterApplicationAsync(CancellationToken cancellation);

    protected void HandleAppRegistrationResponse(bool success, string error, string deviceId, string deviceKey,
        string idScope, string tenantId)
    {
        LogAppRegistrationResponse(success, error, deviceId, deviceKey, idScope, tenantId);

        if (!success)
        {
            // When called from RegisterApplicationAsync, this error text becomes the message that
            // RegisterApplicationDeviceAsync passes to Failed.
            throw new Exception(error);
        }

        // Reached only on success, so a failed response leaves the earlier IdScope, DeviceId and
        // DeviceKey unchanged.
        IdScope = idScope;
        DeviceId = deviceId;
        DeviceKey = deviceKey;
    }

    private void LogAppRegistrationResponse(bool success, string error, string deviceId, string deviceKey,
        string idScope, string tenantId)
    {
        // The multi-line report is built only when Trace logging is on.
        if (!Logger.IsEnabled(LogLevel.Trace))
        {
            return;
        }

        var log = new StringBuilder();
        log.AppendLine("Application device registration response:");
        log.AppendLine($"success: {success}");
        log.AppendLine($"error: {error}");
        log.AppendLine($"deviceId: {deviceId}");
        // The key's value is never written, only whether it is blank.
        log.AppendLine($"deviceKey: {(string.IsNullOrWhiteSpace(deviceKey) ? "is empty" : "is not empty")}");
        log.AppendLine($"tenantId: {tenantId}");
        log.Append($"idScope: {idScope}");

        Logger.LogTrace("{Log}", log.ToString());
    }

    public void Dispose()
    {
        // Call the Dispose method with a flag indicating disposal from user-code
        Dispose(disposing: true);
        // Suppress finalization since we're handling disposal
        GC.SuppressFinalize(this);
    }

    // Protected virtual Dispose method to handle cleanup
    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls no-ops.
        if (disposed) return;

        if (disposing)
        {
            // Dispose managed resources
            systemInformationReady?.Dispose();
        }

        // Mark as disposed
        disposed = true;
    }
}
