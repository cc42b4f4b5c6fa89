/*
 * Turns one of four kinds of registrant into a device identity in the Lens cloud, then registers
 * that identity with the IoT provisioning service and stores the assigned hub. Each public
 * Register method builds the matching registrant and passes it to RegisterAsync, which keeps it as
 * the current registration. ConnectIoTAsync needs that stored registrant and throws without it.
 * DisconnectIoTAsync always resets the device client and can also drop the registration and its
 * saved keys. Failures from registrants and the client initializer are forwarded through the
 * FailedToConnect event with distinct error codes.
 */
using System;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Registers the application with the Lens cloud (loginless, end user, room), registers it at the IoT hub
/// provisioning service with the key that the cloud gave, and connects it to its assigned hub.
/// </summary>
internal sealed class LensMessager(
    ILoggerFactory loggerFactory,
    IGraphQlQuery graphQlQuery,
    IDeviceRegistration deviceRegistration,
    ILensDeviceClient lensDeviceClient,
    IKeyValueDatabase database,
    IEnvironmentProvider environmentProvider,
    IProtectedStorage protectedStorage) : ILensMessager
{
    /// <summary>
    /// Null until a registration has succeeded, and null again after DisconnectIoTAsync(true).
    /// </summary>
    private ApplicationDeviceRegistrant? registrant;

    /// <summary>
    /// Empty string when no registrant is held.
    /// </summary>
    public string DeviceId => this.registrant?.DeviceId ?? "";

    public event Action<string, ErrorCode>? FailedToConnect;

    public event Action<ConnectionStatus>? IotConnectionStateChange;

    /// <summary>
    /// Depends on a non-empty DeviceKey, not just on a registrant existing.
    /// </summary>
    public bool IsLensRegistered => !string.IsNullOrEmpty(this.registrant?.DeviceKey);

    public Task<string> RegisterLoginlessWithLensAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken)
        => this.RegisterAsync(new LoginlessRegistrant(tenantToken, loggerFactory.CreateLogger<LoginlessRegistrant>(), graphQlQuery),
            systemInformation, cancellationToken);

    /// <summary>
    /// The tenant id saved by an earlier registration is read from the database and passed to the
    /// new registrant.
    /// </summary>
    public Task<string> RegisterEndUserWithLensAsync(string userJWT, SystemInformationData systemInformation, CancellationToken cancellationToken)
        => this.RegisterAsync(new EndUserRegistrant(userJWT, database.Read(Keys.TenantId), loggerFactory.CreateLogger<EndUserRegistrant>(), graphQlQuery),
            systemInformation, cancellationToken);

    public Task<string> RegisterRoomLoginlessWithLensAsync(string tenantToken, string displayName, string roomType, SystemInformationData systemInformation, CancellationToken cancellationToken)
        => this.RegisterAsync(new MTRLoginlessRegistrant(tenantToken, displayName, roomType, loggerFactory.CreateLogger<ApplicationDeviceRegistrant>(), graphQlQuery),
            systemInformation, cancellationToken);

    public Task<string> RegisterRoomWithLensAsync(SystemInformationData systemInformation, CancellationToken cancellationToken)
        => this.RegisterAsync(new MTRApplicationRegistrant(loggerFactory.CreateLogger<MTRApplicationRegistrant>(), environmentProvider, graphQlQuery, protectedStorage),
            systemInformation, cancellationToken);

    public async Task ConnectIoTAsync(CancellationToken cancellationToken)
    {
        // Must follow a successful Register call in the same instance.
        var registered = this.registrant ?? throw new InvalidOperationException("The application is not registered with Lens");
        var initializer = new DeviceClientInitializer(loggerFactory.CreateLogger<DeviceClientInitializer>(), deviceRegistration, lensDeviceClient, database);
        initializer.Failed += message => this.FailedToConnect?.Invoke(message, ErrorCode.InitializingDeviceClientFailed);
        // The second argument of the status callback is discarded, and only the ConnectionStatus
        // is raised.
        await initializer.InitializeDeviceClientAsync(registered.IdScope, registered.DeviceId, registered.DeviceKey,
            (status, _) => this.IotConnectionStateChange?.Invoke(status), cancellationToken);
    }

    public async Task DisconnectIoTAsync(bool resetRegistrationWithLens)
    {
        // The device client is reset in both cases, and the flag only decides whether stored
        // registration data is erased.
        await lensDeviceClient.ResetAsync();
        if (resetRegistrationWithLens)
        {
            database.Delete(Keys.AssignedHub);
            database.Delete(Keys.TenantId);
            this.registrant?.Dispose();
            this.registrant = null;
        }
    }

    /// <summary>
    /// The handler is attached before registering, so failures raised during
    /// RegisterApplicationDeviceAsync reach FailedToConnect. If that call throws, the previous
    /// registrant and saved keys stay as they were.
    /// </summary>
    private async Task<string> RegisterAsync(ApplicationDeviceRegistrant newRegistrant, SystemInformationData systemInformation, CancellationToken cancellationToken)
    {
        newRegistrant.Failed += message => this.FailedToConnect?.Invoke(message, ErrorCode.RegisteringApplicationDeviceFailed);
        newRegistrant.SetSystemInformation(systemInformation);
        string tenantId = await newRegistrant.RegisterApplicationDeviceAsync(cancellationToken);
        database.Save(Keys.TenantId, tenantId);
        database.Save(Keys.DeviceId, newRegistrant.DeviceId);
        // The old registrant is disposed only after the new one has registered, and before the IoT
        // provisioning step.
        this.registrant?.Dispose();
        this.registrant = newRegistrant;

        // The device key serves as both primary and secondary key.
        using var securityProvider = new SecurityProviderSymmetricKey(newRegistrant.DeviceId, newRegistrant.DeviceKey, newRegistrant.DeviceKey);
        var registration = await deviceRegistration.CreateDeviceRegistration(newRegistrant.IdScope, securityProvider);
        // A registration without an assigned hub throws after the new registrant, tenant id and
        // device id have already been stored.
        string assignedHub = registration.AssignedHub ?? throw new InvalidOperationException($"No IoT hub was assigned to {newRegistrant.DeviceId}");
        database.Save(Keys.AssignedHub, assignedHub);
        return assignedHub;
    }
}
