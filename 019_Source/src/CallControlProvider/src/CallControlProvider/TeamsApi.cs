using CallControl.Softphones;
using CallControlSDK;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Teams API implementation that integrates Call Control SDK with Teams events.
/// This class forwards Teams commands to the devices and device events to Teams.
/// </summary>
public class TeamsApi : ITeamsApi
{
    private readonly IDeviceConnectionManager connectionManager;
    private readonly ILogger<TeamsApi> logger;
    private readonly object initializedLock = new();

    /// <summary>
    /// Internal event raised when a teams event is received. The first parameter is the device ID.
    /// </summary>
    public event Action<string, TeamsEvent>? teamsEvent;

    /// <summary>
    /// Initializes a new instance of the <see cref="TeamsApi"/> class.
    /// </summary>
    /// <param name="connectionManager">The device connection manager.</param>
    /// <param name="logger">The logger.</param>
    public TeamsApi(IDeviceConnectionManager connectionManager, ILogger<TeamsApi> logger)
    {
        this.connectionManager = connectionManager;
        this.logger = logger;

        // Subscribe to device connection events to register internal event listeners
        this.connectionManager.RegisterTeamsApiEvents += RegisterInternalEventListeners;
    }

    /// <summary>
    /// Register internal event listeners for a device call controller.
    /// This is called when a new device controller is created.
    /// </summary>
    /// <param name="deviceCallController">The device call controller to register listeners for.</param>
    private void RegisterInternalEventListeners(IDeviceCallController deviceCallController)
    {
        // Called from DeviceConnectionManager.Connect while that class's lock is held, so
        // initializedLock is always taken inside it.
        lock (initializedLock)
        {
            deviceCallController.InternalEventReceived += InternalEventListener;
            logger.LogInformation("Registered internal event listeners for device.");
        }
    }

    /// <summary>
    /// Sends a command to the device.
    /// </summary>
    /// <param name="deviceId">The target device ID.</param>
    /// <param name="command">The command to execute.</param>
    public void SendCommand(string deviceId, TeamsCommand command)
    {
        // Blocks the calling thread for 200 ms on every call, including commands that are then
        // ignored.
        Task.Delay(200).Wait();

        // Convert Teams command to internal command
        var internalCommand = InternalCommand.Invalid;
        // Only these four commands map to an internal command. Any other command stays Invalid and
        // is dropped without logging or a device lookup.
        switch (command)
        {
            case TeamsCommand.HookOff:
                internalCommand = InternalCommand.MocHookOff;
                break;
            case TeamsCommand.HookOn:
                internalCommand = InternalCommand.MocHookOn;
                break;
            case TeamsCommand.Flash:
                internalCommand = InternalCommand.MocFlash;
                break;
            case TeamsCommand.Reject:
                internalCommand = InternalCommand.Hid2Reject;
                break;
            default:
                // Unknown commands are ignored
                break;
        }

        if (internalCommand != InternalCommand.Invalid)
        {
            logger.LogInformation("Sending command {Command} as internal command {InternalCommand} for device {DeviceId}",
                command, internalCommand, deviceId);

            // The controller is looked up on each call, so a command for a disconnected device
            // fails here and is only logged.
            var controllerResult = connectionManager.GetController(deviceId);
            if (controllerResult.IsFailure)
            {
                logger.LogWarning("Cannot get controller for device {DeviceId}: {Error}", deviceId, controllerResult.Error);
                return;
            }

            controllerResult.Value.SendInternalCommand(internalCommand);
        }
    }

    /// <summary>
    /// Listens for internal events and forwards them.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    /// <param name="internalEvent">The internal event.</param>
    private void InternalEventListener(string deviceId, InternalEvent internalEvent)
    {
        // Convert internal event to Teams event
        var teamsEventToSend = TeamsEvent.Unknown;
        // Only the eight mirror events below are forwarded. Anything else stays Unknown and is
        // dropped.
        switch (internalEvent)
        {
            case InternalEvent.MirrorHookOff:
                teamsEventToSend = TeamsEvent.HookOff;
                break;
            case InternalEvent.MirrorHookOn:
                teamsEventToSend = TeamsEvent.HookOn;
                break;
            case InternalEvent.MirrorRingOn:
                teamsEventToSend = TeamsEvent.RingOn;
                break;
            case InternalEvent.MirrorRingOff:
                teamsEventToSend = TeamsEvent.RingOff;
                break;
            case InternalEvent.MirrorHoldOn:
                teamsEventToSend = TeamsEvent.HoldOn;
                break;
            case InternalEvent.MirrorHoldOff:
                teamsEventToSend = TeamsEvent.HoldOff;
                break;
            case InternalEvent.MirrorMuteOn:
                teamsEventToSend = TeamsEvent.MuteOn;
                break;
            case InternalEvent.MirrorMuteOff:
                teamsEventToSend = TeamsEvent.MuteOff;
                break;
            default:
                teamsEventToSend = TeamsEvent.Unknown;
                break;
        }

        if (teamsEventToSend != TeamsEvent.Unknown)
        {
            // Raised on whichever thread raised InternalEventReceived. Subscribers run
            // synchronously before control returns to the controller.
            teamsEvent?.Invoke(deviceId, teamsEventToSend);
        }
    }
}
