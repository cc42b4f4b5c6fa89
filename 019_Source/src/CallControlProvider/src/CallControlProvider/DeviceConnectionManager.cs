// Device Connection Manager - Manages device connections
// Provides device connection and call controller management

using CallControl.Devices;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Device connection manager for managing device connections.
/// Maintains a dictionary mapping unique device IDs to their call controllers.
/// </summary>
public class DeviceConnectionManager : IDeviceConnectionManager
{
    /// <summary>
    /// Keyed by LcsDeviceDescriptor.DeviceId. It holds only controllers whose ConnectToController
    /// succeeded.
    /// </summary>
    private readonly Dictionary<string, DeviceCallController> controllers = new();

    private readonly object lockObject = new();
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<DeviceConnectionManager> logger;
    private readonly IMicrophoneControllerFactory? microphoneControllerFactory;
    
    /// <summary>
    /// Raised when a new USB device controller is connected.
    /// Allows other components (e.g., TeamsApi) to subscribe to internal events.
    /// </summary>
    public event Action<IDeviceCallController>? RegisterTeamsApiEvents;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceConnectionManager"/> class.
    /// </summary>
    /// <param name="loggerFactory">Logger factory for device controllers.</param>
    /// <param name="microphoneControllerFactory">Optional microphone controller factory for Bluetooth mic control.</param>
    public DeviceConnectionManager(ILoggerFactory loggerFactory, IMicrophoneControllerFactory? microphoneControllerFactory = null)
    {
        this.loggerFactory = loggerFactory;
        this.microphoneControllerFactory = microphoneControllerFactory;
        logger = loggerFactory.CreateLogger<DeviceConnectionManager>();
    }


    /// <summary>
    /// Connect to a physical device
    /// </summary>
    /// <param name="lcsDeviceDesc">The device to connect to</param>
    /// <param name="device">system audio devie</param>
    /// <returns>The Result containing the newly created device call controller. Cannot be null</returns>
    public Result<IDeviceCallController, string> Connect(LcsDeviceDescriptor lcsDeviceDesc, ISystemAudioDevice device)
    {
        // The whole connect runs under lockObject, including the physical connection attempt and
        // the RegisterTeamsApiEvents handlers. A slow connect therefore blocks Disconnect,
        // GetController and IsConnected for every device.
        lock (lockObject)
        {
            var deviceId = lcsDeviceDesc.DeviceId;

            // Check if device is already connected
            if (controllers.TryGetValue(deviceId, out var existingController))
            {
                // Device already connected
                logger.LogWarning("Connect() Device {DeviceId} is already connected", deviceId);
                // The existing controller is returned as success. The passed audio device is not
                // used and no second controller is created.
                return Result<IDeviceCallController, string>.Success(existingController);
            }

            // Create a new device controller
            var isBluetooth = !string.IsNullOrEmpty(lcsDeviceDesc.BluetoothAddress);
            // Only Bluetooth devices get a microphone controller, and only when a factory was
            // injected. Otherwise null is passed.
            var micController = isBluetooth ? microphoneControllerFactory?.Create() : null;
            var controller = new DeviceCallController(
                lcsDeviceDesc,
                loggerFactory,
                new CallControlSoftphoneFactory(),
                micController,
                3000,
                30000,
                3000,
                3,
                1000);

            // Explicitly connect to establish the connection to the physical device or Bluetooth manager
            var connectResult = controller.ConnectToController(device);
            // A failed controller is disposed and never stored, so a later Connect for the same ID
            // starts again from scratch.
            if (connectResult.IsFailure)
            {
                logger.LogError("Connect() Failed to connect {ConnectionType} device {DeviceId}: {Error}",
                    isBluetooth ? "Bluetooth" : "USB", deviceId, connectResult.Error);
                controller.Dispose();
                return Result<IDeviceCallController, string>.Failure(connectResult.Error);
            }

            // Stored before listeners are notified, so a handler that calls GetController or
            // IsConnected for this ID finds it. The Monitor lock is re-entrant on the same thread.
            controllers[deviceId] = controller;
            
            // Only USB devices have Teams API - notify listeners that a new device controller is ready
            if (isBluetooth == false)
            {
                logger.LogInformation("Connect() Register internal TeamsApi event listeners for device {DeviceId}", deviceId);
                // Handlers run synchronously on this thread while lockObject is still held.
                RegisterTeamsApiEvents?.Invoke(controller);
            }

            logger.LogInformation("Connect() {ConnectionType} device {DeviceId} connected successfully (total connected: {Count})",
                isBluetooth ? "Bluetooth" : "USB", deviceId, controllers.Count);

            return Result<IDeviceCallController, string>.Success(controller);
        }
    }

    /// <summary>
    /// Disconnect a physical device
    /// </summary>
    /// <param name="deviceId">The device ID to disconnect</param>
    public void Disconnect(string deviceId)
    {
        lock (lockObject)
        {
            // Check if the device exists in the controllers dictionary
            if (controllers.TryGetValue(deviceId, out var controller) == false)
            {
                // Unknown IDs are only logged, so disconnecting twice just produces a warning.
                logger.LogWarning("Disconnect() Device {DeviceId} is not connected", deviceId);
                return;
            }

            // Dispose the controller
            controller.Dispose();

            // Remove the controller from the dictionary
            controllers.Remove(deviceId);

            // Disposal and removal both happen under the lock, so no caller can fetch the
            // controller between the two steps.
            logger.LogInformation("Disconnect() Device {DeviceId} disconnected successfully (remaining: {Count})",
                deviceId, controllers.Count);
        }
    }

    /// <summary>
    /// Gets a device controller by id.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    /// <returns>The Result containing the controller if the device was found, else a failure message.</returns>
    public Result<IDeviceCallController, string> GetController(string deviceId)
    {
        lock (lockObject)
        {
            if (controllers.TryGetValue(deviceId, out var controller))
            {
                return Result<IDeviceCallController, string>.Success(controller);
            }

            return Result<IDeviceCallController, string>.Failure($"Device {deviceId} is not connected");
        }
    }

    /// <summary>
    /// Checks if a device is connected.
    /// </summary>
    /// <param name="deviceId">The device id.</param>
    /// <returns>True if device is connected, else false.</returns>
    public bool IsConnected(string deviceId)
    {
        lock (lockObject)
        {
            return controllers.ContainsKey(deviceId);
        }
    }
}
