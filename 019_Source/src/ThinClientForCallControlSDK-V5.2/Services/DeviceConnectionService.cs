/*
 * Tracks which audio devices are connected and hands out their call controllers. Connect,
 * disconnect and reconnect calls are checked and wrapped as ConnectionRequest values, then posted
 * to a processor that calls ProcessConnectionRequest, which sends each request to a handler by
 * type. The handlers call the connection manager and keep activeDeviceIds current. Every read or
 * write of that set, by handlers, queries and Dispose, happens under a lock on the set itself.
 * Events are raised only after the set has been updated, so a handler that queries the service
 * sees the new state.
 */
using Microsoft.Extensions.Logging;
using CallControl.Devices;
using CallControl.Utilities.Event;

using CallControl.Utilities;
using CallControl.CallControlProvider;

namespace CallControl.Services
{
    /// <summary>
    /// Service that manages device connections using single-thread processor queuing.
    /// Provides centralized device connection management with proper lifecycle handling.
    /// </summary>
    public class DeviceConnectionService : IDeviceConnectionService, IDisposable
    {
        #region Events

        /// <summary>
        /// Raised when a device is successfully connected.
        /// Parameter: Device ID of the connected device.
        /// </summary>
        public event Action<string>? DeviceConnected;

        /// <summary>
        /// Raised when a device is disconnected or disposed.
        /// Parameter: Device ID of the disconnected device.
        /// </summary>
        public event Action<string>? DeviceDisconnected;

        /// <summary>
        /// Raised when a previously connected device is reconnected.
        /// Parameter: Device ID of the recovered device.
        /// </summary>
        public event Action<string>? DeviceReconnected;

        #endregion

        #region Private Fields

        /// <summary>
        /// Set once in the constructor with ProcessConnectionRequest as its callback. Each Request
        /// method posts work here, so that work runs through the processor rather than on the
        /// caller's thread.
        /// </summary>
        private AsyncSequentialEventProcessor<ConnectionRequest> deviceConnectionRequestProcessor;
        private readonly IDeviceConnectionManager connectionManager;
        private readonly ILogger<DeviceConnectionService> logger;

        /// <summary>
        /// Ids whose Connect call succeeded and that have not been disconnected since. It also
        /// serves as the lock object for every access, because HashSet is not synchronized.
        /// </summary>
        private readonly HashSet<string> activeDeviceIds = new();

        /// <summary>
        /// 0 while live and 1 once disposed. It is an int so that Interlocked can swap and read it
        /// atomically.
        /// </summary>
        private int disposed;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new device connection service.
        /// </summary>
        /// <param name="connectionManager">The underlying connection manager to use</param>
        /// <param name="loggerFactory">Factory for creating the logger instance</param>
        public DeviceConnectionService(
            IDeviceConnectionManager connectionManager,
            ILoggerFactory loggerFactory)
        {
            this.connectionManager = connectionManager;
            this.logger = loggerFactory.CreateLogger<DeviceConnectionService>();

            // The processor receives ProcessConnectionRequest as its handler, so every posted
            // ConnectionRequest ends up in the switch below.
            deviceConnectionRequestProcessor = new(nameof(DeviceConnectionService),
                ProcessConnectionRequest,
                loggerFactory.CreateLogger<AsyncSequentialEventProcessor<ConnectionRequest>>());

            logger.LogDebug("DeviceConnectionService initialized");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Disposes the device connection service and all managed resources.
        /// This operation is thread-safe and idempotent.
        /// </summary>
        public void Dispose()
        {
            // Exchange sets the flag and returns the previous value in one step, so only the first
            // caller goes on. Later or concurrent calls return here.
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return; // Already disposed
            }

            logger.LogDebug("Disposing DeviceConnectionService");


            // The processor is disposed before the loop below, so the remaining devices are
            // disconnected directly on the calling thread rather than through the queue.
            deviceConnectionRequestProcessor.Dispose();

            // Disconnect all active devices
            List<string> activeDevicesCopy;
            lock (activeDeviceIds)
            {
                // A snapshot is taken because ProcessDisconnectDeviceRequest removes ids from the
                // set. Enumerating the live HashSet while it changes would throw
                // InvalidOperationException.
                activeDevicesCopy = [.. activeDeviceIds];
            }

            foreach (var deviceId in activeDevicesCopy)
            {
                // Each call runs the normal disconnect path, so DeviceDisconnected is raised once
                // for every device that was still active.
                ProcessDisconnectDeviceRequest(deviceId);
            }

            lock (activeDeviceIds)
            {
                // Drops any id still in the set after the loop, for example one added after the
                // snapshot was taken.
                activeDeviceIds.Clear();
            }

            GC.SuppressFinalize(this);

            logger.LogDebug("DeviceConnectionService disposed successfully");
        }

        /// <summary>
        /// Requests connection to a device.
        /// </summary>
        public void RequestDeviceConnection(LcsDeviceDescriptor lcsDeviceDesc, ISystemAudioDevice device)
        {
            // CompareExchange with equal values is used here as an atomic read of the flag. This
            // check comes before the null checks, so a disposed service logs and returns even for
            // null input, and the log therefore uses ?. on the descriptor.
            if (Interlocked.CompareExchange(ref disposed, 0, 0) == 1)
            {
                logger.LogWarning("Attempted to connect device {DeviceId} after service was disposed",
                    lcsDeviceDesc?.DeviceId);
                return;
            }

            ArgumentNullException.ThrowIfNull(lcsDeviceDesc);
            ArgumentNullException.ThrowIfNull(device);

            logger.LogDebug("Queuing connect request for device {DeviceId}", lcsDeviceDesc.DeviceId);

            var (deviceDesc, systemAudioDevice) = (lcsDeviceDesc, device);
            // A connect request carries string.Empty as its id. The handler reads the id from the
            // descriptor instead.
            deviceConnectionRequestProcessor.Post(new ConnectionRequest(
                RequestType.ConnectDevice, string.Empty, deviceDesc, systemAudioDevice));
        }

        /// <summary>
        /// Requests disconnection of a device.
        /// </summary>
        public void RequestDeviceDisconnection(string deviceId)
        {
            if (Interlocked.CompareExchange(ref disposed, 0, 0) == 1)
            {
                logger.LogWarning("Cannot disconnect device {DeviceId}: service is disposed", deviceId);
                return;
            }

            ArgumentNullException.ThrowIfNull(deviceId);

            logger.LogDebug("Queuing disconnect request for device {DeviceId}", deviceId);

            deviceConnectionRequestProcessor.Post(new ConnectionRequest(
                RequestType.DisconnectDevice, deviceId, null, null));
        }

        /// <summary>
        /// Requests reconnection of a device.
        /// </summary>
        public void RequestDeviceReconnection(string deviceId)
        {
            if (Interlocked.CompareExchange(ref disposed, 0, 0) == 1)
            {
                logger.LogWarning("Attempted to reconnect device {DeviceId} after service was disposed", deviceId);
                return;
            }

            ArgumentNullException.ThrowIfNull(deviceId);

            logger.LogDebug("Queuing reconnect request for device {DeviceId}", deviceId);

            deviceConnectionRequestProcessor.Post(new ConnectionRequest(
                RequestType.ReconnectDevice, deviceId, null, null));
        }

        /// <summary>
        /// One queued unit of work. Which fields are filled depends on type: connect requests carry
        /// the descriptor and audio device, while disconnect and reconnect requests carry only
        /// deviceId.
        /// </summary>
        internal record ConnectionRequest(RequestType type, string deviceId, LcsDeviceDescriptor? deviceDesc, ISystemAudioDevice? systemAudioDevice);

        internal enum RequestType
        {
            ConnectDevice,
            DisconnectDevice,
            ReconnectDevice
        }

        /// <summary>
        /// Receives every request from the processor. A valid request returns from inside its case.
        /// A request with missing data, such as a DisconnectDevice with an empty id, breaks out of
        /// the switch and reaches the warning. Any exception, including one thrown by an event
        /// handler, is logged and not rethrown.
        /// </summary>
        internal void ProcessConnectionRequest(ConnectionRequest request)
        {
            try
            {
                switch (request.type)
                {
                    case RequestType.ConnectDevice:
                        if (request.deviceDesc != null && request.systemAudioDevice != null)
                        {
                            ProcessConnectDeviceRequest(request.deviceDesc, request.systemAudioDevice);
                            return;
                        }
                        break;

                    case RequestType.DisconnectDevice:
                        if (!string.IsNullOrEmpty(request.deviceId))
                        {
                            ProcessDisconnectDeviceRequest(request.deviceId);
                            return;
                        }
                        break;

                    case RequestType.ReconnectDevice:
                        if (!string.IsNullOrEmpty(request.deviceId))
                        {
                            ProcessReconnectDeviceRequest(request.deviceId);
                            return;
                        }
                        break;
                }

                {
                    logger.LogWarning("Invalid connection request: type={RequestType}, deviceId={DeviceId}",
                        request.type, request.deviceId);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error processing connection request of type {RequestType}",
                    request.type);
            }
        }

        /// <summary>
        /// Connects a device that is not yet tracked. A device that is already active is not
        /// connected a second time; only DeviceReconnected is raised for it.
        /// </summary>
        private void ProcessConnectDeviceRequest(LcsDeviceDescriptor lcsDeviceDesc, ISystemAudioDevice device)
        {
            var deviceId = lcsDeviceDesc.DeviceId;

            bool alreadyActive;
            lock (activeDeviceIds)
            {
                alreadyActive = activeDeviceIds.Contains(deviceId);
            }

            if (alreadyActive)
            {
                logger.LogInformation("Device {DeviceId} is already active", deviceId);
                DeviceReconnected?.Invoke(deviceId);
                return;
            }

            // Determine connection type
            var connectionType = !string.IsNullOrEmpty(lcsDeviceDesc.BluetoothAddress) ? "Bluetooth" :
                                  !string.IsNullOrEmpty(lcsDeviceDesc.SerialNumber) ? "USB" : "Unknown";

            // A Bluetooth address takes priority over a serial number. A descriptor with both is
            // treated as "Bluetooth". One with neither is "Unknown" and stops here, so Connect is
            // never called for it.
            if (connectionType == "Unknown")
            {
                logger.LogWarning("Cannot determine connection type for device {DeviceId}", deviceId);
                return;
            }

            logger.LogInformation("Connecting {ConnectionType} device {DeviceId}", connectionType, deviceId);
            var controllerResult = connectionManager.Connect(lcsDeviceDesc, device);

            // On failure the id is not added, so a later connect request for the same device tries
            // Connect again.
            if (controllerResult.IsFailure)
            {
                logger.LogError("Failed to connect device {DeviceId}: {Error}",
                    deviceId, controllerResult.Error);
                return;
            }

            lock (activeDeviceIds)
            {
                // The id is added only after Connect succeeds, and before DeviceConnected is
                // raised, so handlers already see IsDeviceConnected return true.
                activeDeviceIds.Add(deviceId);
            }
            logger.LogInformation("Successfully connected device {DeviceId}", deviceId);
            DeviceConnected?.Invoke(deviceId);
        }

        /// <summary>
        /// An unknown id is only logged. In that case connectionManager.Disconnect is not called
        /// and no event is raised.
        /// </summary>
        private void ProcessDisconnectDeviceRequest(string deviceId)
        {
            lock (activeDeviceIds)
            {
                if (!activeDeviceIds.Contains(deviceId))
                {
                    logger.LogInformation("Device {DeviceId} is not active", deviceId);
                    return; // Not connected
                }
            }

            logger.LogInformation("Disconnecting device {DeviceId}", deviceId);

            // This call is made outside the lock. The id is removed only after it returns, and
            // DeviceDisconnected is raised after the removal.
            connectionManager.Disconnect(deviceId);
            lock (activeDeviceIds)
            {
                activeDeviceIds.Remove(deviceId);
            }
            logger.LogInformation("Successfully disconnected device {DeviceId}", deviceId);

            DeviceDisconnected?.Invoke(deviceId);
        }

        /// <summary>
        /// This handler never calls the connection manager. It only confirms that the id is active
        /// and then raises DeviceReconnected. For an inactive id it logs a warning and raises
        /// nothing.
        /// </summary>
        private void ProcessReconnectDeviceRequest(string deviceId)
        {
            lock (activeDeviceIds)
            {
                if (!activeDeviceIds.Contains(deviceId))
                {
                    logger.LogWarning("Device {DeviceId} is not active. It is expected to be active.", deviceId);
                    return; // Not connected
                }
            }

            logger.LogInformation("Reconnected (no-op) device {DeviceId}", deviceId);
            DeviceReconnected?.Invoke(deviceId);
        }


        /// <summary>
        /// Gets the controller for a connected device.
        /// </summary>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>The device controller if connected, a failure otherwise</returns>
        public Result<IDeviceCallController, string> GetController(string deviceId)
        {
            // The membership check and the manager lookup run under one lock, so the id cannot be
            // removed from the set between them. The string returned for an inactive id converts
            // into a failure Result.
            lock (activeDeviceIds)
            {
                if (!activeDeviceIds.Contains(deviceId))
                {
                    logger.LogWarning("Device {DeviceId} is not active", deviceId);
                    return $"Device {deviceId} is not active";
                }

                return connectionManager.GetController(deviceId);
            }
        }

        /// <summary>
        /// Checks if a device is connected.
        /// </summary>
        public bool IsDeviceConnected(string deviceId)
        {
            lock (activeDeviceIds)
            {
                return activeDeviceIds.Contains(deviceId);
            }
        }

        /// <summary>
        /// Gets all connected device IDs.
        /// </summary>
        public IReadOnlyList<string> GetConnectedDeviceIds()
        {
            lock (activeDeviceIds)
            {
                // Returns a copy, so callers can enumerate it without holding the lock while the
                // set changes.
                return activeDeviceIds.ToList();
            }
        }

        /// <summary>
        /// Gets the count of active devices.
        /// </summary>
        public int GetActiveDeviceCount()
        {
            lock (activeDeviceIds)
            {
                return activeDeviceIds.Count;
            }
        }
        #endregion
    }
}
