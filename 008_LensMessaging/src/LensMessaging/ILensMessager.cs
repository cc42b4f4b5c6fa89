using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.LensMessaging.DeviceData;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;

namespace LensControlService.LensMessaging;

// Replicated as internal to LensMessaging - no dependency outside of service
internal enum DevicePolicyRegistrationStatus
{
    /// <summary>
    /// Values follow declaration order, 0 to 4, so DoNotSend is the default value. Reordering
    /// members changes their numeric values.
    /// </summary>
    DoNotSend,
    Pending,
    WaitingForResponse,
    Failed,
    Registered
}

/// <summary>
/// A device is registered through one of the four Register methods, each returning the assigned
/// hub, and is then connected with ConnectIoTAsync. In LensMessager, connecting before any
/// successful registration throws InvalidOperationException. DisconnectIoTAsync(true) drops the
/// registration, so a new registration is needed before connecting again. FailedToConnect receives
/// a message and an ErrorCode telling registration failures apart from device client failures.
/// </summary>
public interface ILensMessager
{
    /// <summary>
    /// Gets the device ID.
    /// </summary>
    string DeviceId { get; }

    /// <summary>
    /// Event that triggers if IoT fails to connect.
    /// </summary>
    event Action<string, ErrorCode> FailedToConnect;

    /// <summary>
    /// Event that triggers if IoT connection state has changed.
    /// </summary>
    event Action<ConnectionStatus> IotConnectionStateChange;

    /// <summary>
    /// Returns true if the device has been registered with Lens.
    /// </summary>
    bool IsLensRegistered { get; }

    /// <summary>
    /// Registers a loginless device with Lens using the specified tenant token.
    /// </summary>
    /// <param name="tenantToken">The tenant token.</param>
    /// <param name="systemInformation">The system information.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The hub uri for the device.</returns>
    Task<string> RegisterLoginlessWithLensAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken);

    /// <summary>
    /// Registers an end user device with Lens using the specified userJWT.
    /// </summary>
    /// <param name="userJWT">The userJWT.</param>
    /// <param name="systemInformation">The system information.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The hub uri for the device.</returns>
    Task<string> RegisterEndUserWithLensAsync(string userJWT, SystemInformationData systemInformation, CancellationToken cancellationToken);

    /// <summary>
    /// Registers a loginless room device with Lens using the specified tenant token.
    /// </summary>
    /// <param name="tenantToken">The tenant token.</param>
    /// <param name="displayName">The room display name.</param>
    /// <param name="roomType">The room type.</param>
    /// <param name="systemInformation">The system information.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The hub uri for the device.</returns>
    Task<string> RegisterRoomLoginlessWithLensAsync(string tenantToken, string displayName, string roomType, SystemInformationData systemInformation, CancellationToken cancellationToken);

    /// <summary>
    /// Registers an authenticated room device with Lens under the configured tenant token.
    /// </summary>
    /// <param name="systemInformation">The system information.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The hub uri for the device.</returns>
    Task<string> RegisterRoomWithLensAsync(SystemInformationData systemInformation, CancellationToken cancellationToken);

    /// <summary>
    /// Connects to iot with the previously registered user information.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that completes when connected.</returns>
    Task ConnectIoTAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Disconnects the iot, resetting the registration if resetRegistrationWithLens is true.
    /// </summary>
    /// <param name="resetRegistrationWithLens">True if registration with Lens is to be reset</param>
    /// <returns>A task that completes when disconnected.</returns>
    Task DisconnectIoTAsync(bool resetRegistrationWithLens);
}
