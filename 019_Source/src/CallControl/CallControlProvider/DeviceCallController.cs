/*
 * Binds one audio device to a CCSDK softphone adapter, connects to it over USB or Bluetooth with
 * retries, adjusts its protocol mode and turns SDK callbacks into .NET events. ConnectToController
 * and DisconnectController run under connectionLock. The connect loops block on
 * deviceConnectionEvent, which ProcessSdkEvent sets after recording the outcome in
 * connectionSucceeded. ConfigureProtocolMode blocks the same way on exclusiveModeEvent, which
 * ProcessInternalSdkEvent sets. Other SDK events, internal events and mute commands go through
 * three sequential processors, so each kind is handled in arrival order. Dispose runs once,
 * disconnects, and disposes only the processors this instance created.
 */
using CallControl.Devices;
using CallControl.Utilities.Event;
using CallControlSDK;
using Microsoft.Extensions.Logging;
using CallControl.Utilities;
using static CallControlSDK.CallControl;

namespace CallControl.CallControlProvider;

/// <summary>
/// Wraps a softphone instance for a single audio device and handles SDK events.
/// </summary>
internal class DeviceCallController : IDeviceCallController, IDisposable
{
    /// <summary>
    /// Kept as an int so Dispose can flip it from 0 to 1 atomically with Interlocked.Exchange.
    /// </summary>
    private int disposed = 0;
    /// <summary>
    /// Default wait in milliseconds for a ConnectSuccess or ConnectFailed event after each accepted
    /// USB connect request. Bluetooth waits ten times longer.
    /// </summary>
    private const int DEFAULT_USB_CONNECTION_EVENT_TIMEOUT_MS = 3000;
    private const int DEFAULT_BLE_CONNECTION_EVENT_TIMEOUT_MS = 30000;
    private const int DEFAULT_EXCLUSIVE_MODE_EVENT_TIMEOUT_MS = 3000;
    /// <summary>
    /// Number of rounds in each connect loop. A USB round tries all three serial casings, so the
    /// defaults allow up to 9 requests, with 1000 ms pauses before rounds 2 and 3.
    /// </summary>
    private const int DEFAULT_MAX_CONNECTION_ATTEMPTS = 3;
    private const int DEFAULT_CONNECTION_RETRY_DELAY_MS = 1000;
    private readonly int usbConnectionEventTimeoutMs;
    private readonly int bleConnectionEventTimeoutMs;
    private readonly int exclusiveModeEventTimeoutMs;
    private readonly int maxConnectionAttempts;
    private readonly int connectionRetryDelayMs;
    /// <summary>
    /// The delegate handed to SetLoggingHandler is stored in a field so managed code keeps a
    /// reference to it while native code may call it.
    /// </summary>
    private LoggingHandlerDelegate logHandlerDelegate;
    /// <summary>
    /// Set to true only by the connect loops on success, cleared by DisconnectController. Both
    /// paths run under connectionLock.
    /// </summary>
    private bool connected;
    /// <summary>
    /// Tri-state result of the current connect request: null before the request, then true or false
    /// once ProcessSdkEvent receives ConnectSuccess or ConnectFailed. The loops read it only after
    /// deviceConnectionEvent fires.
    /// </summary>
    private bool? connectionSucceeded;
    private readonly ILogger<DeviceCallController> logger;
    private readonly IMicrophoneController microphoneController;
    private Devices.ISystemAudioDevice systemAudioDevice;
    /// <summary>
    /// Null before connecting and after cleanup or disconnect. The call-state and mute methods use
    /// ?. on it, so they send nothing to the SDK while it is null.
    /// </summary>
    private ICallControlSoftphoneAdapter softphoneHandle;
    private readonly ICallControlSoftphoneFactory softphoneFactory;
    private readonly AsyncSequentialEventProcessor<SdkEvent> sdkEventHandler;
    private readonly AsyncSequentialEventProcessor<InternalEvent> internalSdkEventHandler;
    /// <summary>
    /// Queues Mute and Unmute requests. OnCCSDKEvent checks this queue with Contains to drop SDK
    /// mute events whose command is still pending.
    /// </summary>
    private readonly DeduplicatingAsyncSequentialEventProcessor<MuteCommand> muteCommandHandler;
    /// <summary>
    /// True when the constructor created the processor itself. Dispose disposes only owned
    /// processors and leaves injected ones to whoever supplied them.
    /// </summary>
    private readonly bool ownsSdkEventHandler;
    private readonly bool ownsInternalSdkEventHandler;
    private readonly bool ownsMuteCommandHandler;

    /// <summary>
    /// Set in ConnectToController from a non-empty BluetoothAddress. DisconnectController reads it
    /// again to skip ExclusiveClear and to close the microphone.
    /// </summary>
    private bool isBluetooth = false;
    /// <summary>
    /// None until a connection succeeds and ConfigureProtocolMode maps the adapter's current
    /// protocol. It is reset to None on failure, cleanup and disconnect.
    /// </summary>
    private DeviceProtocolMode protocolMode = DeviceProtocolMode.None;
    public DeviceProtocolMode ProtocolMode => protocolMode;

    /// <summary>
    /// Delay in milliseconds between muting the system audio device and sending the mute state to
    /// CCSDK. The 50 ms cooldown follows every mute or unmute command.
    /// </summary>
    private const int DELAY_BETWEEN_AUDIO_DEVICE_MUTE_STATE_CHANGE_AND_CCSDK_MUTE_COMMAND_MS = 500;
    private const int DEFAULT_MUTE_COOLDOWN_MS = 50;

    /// <summary>
    /// Items for the deduplicating mute queue. OnCCSDKEvent maps SdkEvent.Mute and Unmute onto
    /// these values to check for pending duplicates.
    /// </summary>
    internal enum MuteCommand
    {
        Mute,
        Unmute
    }

    /// <summary>
    /// Passes null for all three processors, so the instance builds and owns its own processors.
    /// </summary>
    public DeviceCallController(
        LcsDeviceDescriptor lcsDeviceDesc,
        ILoggerFactory loggerFactory,
        ICallControlSoftphoneFactory softphoneFactory,
        IMicrophoneController? microphoneController = null,
        int usbConnectionEventTimeoutMs = DEFAULT_USB_CONNECTION_EVENT_TIMEOUT_MS,
        int bleConnectionEventTimeoutMs = DEFAULT_BLE_CONNECTION_EVENT_TIMEOUT_MS,
        int exclusiveModeEventTimeoutMs = DEFAULT_EXCLUSIVE_MODE_EVENT_TIMEOUT_MS,
        int maxConnectionAttempts = DEFAULT_MAX_CONNECTION_ATTEMPTS,
        int connectionRetryDelayMs = DEFAULT_CONNECTION_RETRY_DELAY_MS)
        : this(
            lcsDeviceDesc,
            loggerFactory,
            softphoneFactory,
            microphoneController,
            usbConnectionEventTimeoutMs,
            bleConnectionEventTimeoutMs,
            exclusiveModeEventTimeoutMs,
            maxConnectionAttempts,
            connectionRetryDelayMs,
            sdkEventHandler: null,
            internalSdkEventHandler: null,
            muteCommandHandler: null)
    {
    }

    /// <summary>
    /// Lets the caller supply any of the processors. For each one that is null, a processor is
    /// created here, named from deviceId plus a suffix.
    /// </summary>
    internal DeviceCallController(
        LcsDeviceDescriptor lcsDeviceDesc,
        ILoggerFactory loggerFactory,
        ICallControlSoftphoneFactory softphoneFactory,
        IMicrophoneController? microphoneController,
        int usbConnectionEventTimeoutMs,
        int bleConnectionEventTimeoutMs,
        int exclusiveModeEventTimeoutMs,
        int maxConnectionAttempts,
        int connectionRetryDelayMs,
        AsyncSequentialEventProcessor<SdkEvent>? sdkEventHandler,
        AsyncSequentialEventProcessor<InternalEvent>? internalSdkEventHandler,
        DeduplicatingAsyncSequentialEventProcessor<MuteCommand>? muteCommandHandler)
    {
        // deviceId must be assigned before the processors below, because their names are built
        // from it.
        deviceId = lcsDeviceDesc.DeviceId;
        this.lcsDeviceDesc = lcsDeviceDesc;
        logger = loggerFactory.CreateLogger<DeviceCallController>();
        this.softphoneFactory = softphoneFactory;
        this.microphoneController = microphoneController;
        this.usbConnectionEventTimeoutMs = usbConnectionEventTimeoutMs;
        this.bleConnectionEventTimeoutMs = bleConnectionEventTimeoutMs;
        this.exclusiveModeEventTimeoutMs = exclusiveModeEventTimeoutMs;
        this.maxConnectionAttempts = maxConnectionAttempts;
        this.connectionRetryDelayMs = connectionRetryDelayMs;
        // Ownership is taken from the parameters before the ?? replacement, because afterwards the
        // fields are never null.
        ownsSdkEventHandler = sdkEventHandler == null;
        ownsInternalSdkEventHandler = internalSdkEventHandler == null;
        ownsMuteCommandHandler = muteCommandHandler == null;
        this.sdkEventHandler = sdkEventHandler ??
            new AsyncSequentialEventProcessor<SdkEvent>(deviceId + "_SdkEventProcessor",
                ProcessSdkEvent, loggerFactory.CreateLogger<AsyncSequentialEventProcessor<SdkEvent>>());
        this.internalSdkEventHandler = internalSdkEventHandler ??
            new AsyncSequentialEventProcessor<InternalEvent>(deviceId + "_InternalSdkEventProcessor",
                ProcessInternalSdkEvent, loggerFactory.CreateLogger<AsyncSequentialEventProcessor<InternalEvent>>());
        this.muteCommandHandler = muteCommandHandler ??
            new DeduplicatingAsyncSequentialEventProcessor<MuteCommand>(deviceId + "_MuteCommandProcessor",
            ProcessMuteCommand, loggerFactory.CreateLogger<AsyncSequentialEventProcessor<MuteCommand>>());
    }

    /// <summary>
    /// Raised by ProcessSdkEvent. All but the connect results reach it through sdkEventHandler, so
    /// handlers run in the order the device sent the events.
    /// </summary>
    public event Action? Disconnect;
    public event Action? Answer;
    public event Action? Terminate;
    public event Action? Reject;
    public event Action? Hold;
    public event Action? Resume;
    public event Action? Redial;
    public event Action? Flash;
    public event Action? Mute;
    public event Action? Unmute;
    /// <summary>
    /// Receives deviceId and any internal event that ProcessInternalSdkEvent does not handle
    /// itself.
    /// </summary>
    public event Action<string, InternalEvent>? InternalEventReceived;

    private readonly string deviceId;
    private readonly LcsDeviceDescriptor lcsDeviceDesc;
    /// <summary>
    /// Reset before each connect request and set by ProcessSdkEvent. Because it is an
    /// AutoResetEvent, a successful WaitOne also clears it.
    /// </summary>
    private readonly AutoResetEvent deviceConnectionEvent = new AutoResetEvent(false);
    /// <summary>
    /// Signalled by either ExclusiveEnabled or ExclusiveDisabled, so ConfigureProtocolMode's wait
    /// ends on whichever one arrives.
    /// </summary>
    private readonly AutoResetEvent exclusiveModeEvent = new AutoResetEvent(false);
    /// <summary>
    /// Serialises connect and disconnect, so connected, softphoneHandle and protocolMode are not
    /// changed by both at once.
    /// </summary>
    private readonly object connectionLock = new object();

    // Original casing first, then lowercase and uppercase variants. The first match wins, so
    // forward/reverse transition logs show which casing CCSDK accepted.
    private static readonly (string Label, Func<string, string> Transform)[] serialNumberCaseVariants =
    [
        ("LCS original", serial => serial),
        ("LCS lowercase", serial => serial.ToLowerInvariant()),
        ("LCS uppercase", serial => serial.ToUpperInvariant())
    ];

    /// <summary>
    /// Disconnects first so the adapter is released before the processors that deliver its events
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        // Second and later calls return here, so every resource is released at most once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        logger.LogInformation("Disposing DeviceCallController");
        // If the device never connected, this only logs a warning and returns.
        DisconnectController();

        if (ownsSdkEventHandler)
        {
            sdkEventHandler.Dispose();
        }

        if (ownsInternalSdkEventHandler)
        {
            internalSdkEventHandler.Dispose();
        }

        if (ownsMuteCommandHandler)
        {
            muteCommandHandler.Dispose();
        }

        microphoneController?.Dispose();
        // Sets every public event to null so this instance drops its references to subscribers.
        ClearEventHandlers();

        logger.LogInformation("DeviceCallController disposed. {DeviceId}", deviceId);
        GC.SuppressFinalize(this);
    }

    private void ClearEventHandlers()
    {
        Disconnect = null;
        Answer = null;
        Terminate = null;
        Reject = null;
        Hold = null;
        Resume = null;
        Redial = null;
        Flash = null;
        Mute = null;
        Unmute = null;
        InternalEventReceived = null;
    }

    // Called from C native code
    private void OnCCSDKLogMessage(string message)
    {
        // Forwards each native SDK log line at Information level.
        logger.LogInformation("CCSDK: {Message}", message);
    }

    /// <summary>
    /// Runs on every connect. Any failure is logged as a warning and never thrown, so a missing or
    /// failing SDK logging export does not stop the connection.
    /// </summary>
    private void ConfigureLoggingHandler()
    {
        logHandlerDelegate = OnCCSDKLogMessage;
        try
        {
            CallControlSDK.CallControl.SetLoggingHandler(logHandlerDelegate);
            logger.LogInformation("CCSDK logging handler configured successfully for device {DeviceId}", deviceId);
        }
        catch (EntryPointNotFoundException)
        {
            logger.LogWarning(
                "CCSDK logging handler is unavailable for device {DeviceId}. Continuing without SDK log forwarding.",
                deviceId);
        }
        catch (Exception e)
        {
            logger.LogWarning(e,
                "Failed to set CCSDK logging handler for device {DeviceId}. Continuing without SDK log forwarding.",
                deviceId);
        }
    }

    /// <summary>
    /// Idempotent: if already connected, it returns Success. Otherwise it creates a fresh adapter,
    /// subscribes to it, connects, then adjusts the protocol. On connect failure CleanupAdapter
    /// releases the adapter and the failure message is returned. systemAudioDevice is stored only
    /// after success, so volume and mute calls touch it only while connected.
    /// </summary>
    internal Result<string> ConnectToController(ISystemAudioDevice device)
    {
        lock (connectionLock)
        {
            if (connected)
            {
                logger.LogWarning("ConnectToController() called but device is already connected to {DeviceId}.", deviceId);
                return Result<string>.Success();
            }

            // An empty or null BluetoothAddress means the device is treated as USB.
            isBluetooth = !string.IsNullOrEmpty(lcsDeviceDesc.BluetoothAddress);
            protocolMode = DeviceProtocolMode.None;

            if (isBluetooth)
            {
                // For Bluetooth the microphone controller is attached before the SDK connect.
                // DisconnectController closes and disconnects it again.
                microphoneController?.Connect(device);
            }

            logger.LogInformation(
                "Connecting to {ConnectionType} device {DeviceId} using CCSDK",
                isBluetooth ? "Bluetooth" : "USB",
                deviceId);

            ConfigureLoggingHandler();
            // A new adapter is created per connect, because DisconnectController and
            // CleanupAdapter dispose the previous one.
            softphoneHandle = softphoneFactory.Create();
            if (softphoneHandle == null)
            {
                logger.LogError("Failed to create softphone adapter for device {DeviceId}", deviceId);
                return Result<string>.Failure("Failed to create softphone adapter for device " + deviceId);
            }

            // Subscribing must happen before any connect request. Otherwise ConnectSuccess or
            // ConnectFailed never reaches ProcessSdkEvent and every wait ends in a timeout.
            softphoneHandle.OnSoftphoneEvent += OnCCSDKEvent;
            softphoneHandle.OnInternalSoftphoneEvent += OnInternalSdkEvent;

            var connectionResult = isBluetooth
                ? TryConnectBluetooth()
                : TryConnectUsb();

            if (connectionResult.IsFailure)
            {
                // Unsubscribes, disposes and nulls the adapter. connected is still false on this
                // path.
                CleanupAdapter();
                return connectionResult;
            }

            // Runs only after a successful connection and may change the device's exclusive mode
            // and protocolMode.
            ConfigureProtocolMode();

            // For USB devices in Replicant mode, explicitly enable HID2 host volume control after
            // connecting so the device sends volume-up/down key reports to the host.
            if (!isBluetooth && protocolMode == DeviceProtocolMode.Replicant)
            {
                if (!softphoneHandle.SetHid2HostVolControl(true))
                {
                    logger.LogWarning("Failed to enable HID2 host volume control for device {DeviceId}", deviceId);
                }
                else
                {
                    logger.LogInformation("HID2 host volume control enabled for device {DeviceId}", deviceId);
                }
            }

            // device may be null. The ?. calls here and in the mute and volume paths then do
            // nothing.
            systemAudioDevice = device;
            systemAudioDevice?.SetActivated();
            logger.LogInformation("ConnectToController() completed successfully for device {DeviceId}", deviceId);
            return Result<string>.Success();
        }
    }

    /// <summary>
    /// Blocking loop, run while the caller holds connectionLock. Each round tries the serial number
    /// as given, lower-cased and upper-cased, e.g. "ab12CD", "ab12cd", "AB12CD". A serial with no
    /// letters sends the same string three times. Worst case with defaults: 3 rounds × 3 casings ×
    /// 3000 ms plus 2 × 1000 ms pauses, about 29 s.
    /// </summary>
    private Result<string> TryConnectUsb()
    {
        for (var attemptNumber = 1; attemptNumber <= maxConnectionAttempts; attemptNumber++)
        {
            if (attemptNumber > 1)
            {
                // Blocks the current thread, not just a task, for the retry pause.
                Task.Delay(connectionRetryDelayMs).Wait();
                logger.LogInformation(
                    "Retrying connection to device {DeviceId} (attempt {Attempt}/{MaxAttempts})",
                    deviceId,
                    attemptNumber,
                    maxConnectionAttempts);
            }

            foreach (var variant in serialNumberCaseVariants)
            {
                // Clears any leftover signal and outcome from the previous request before issuing
                // a new one.
                deviceConnectionEvent.Reset();
                connectionSucceeded = null;

                var serialNumberToConnect = variant.Transform(lcsDeviceDesc.SerialNumber);
                // A false return means the SDK refused to start the request. The next casing is
                // tried at once, with no wait.
                var connectRequestAccepted = softphoneHandle!.Connect(serialNumberToConnect);
                if (!connectRequestAccepted)
                {
                    logger.LogWarning(
                        "Connection request rejected by SDK for device {DeviceId} using serial number {SerialCaseVariant} (attempt {Attempt}/{MaxAttempts})",
                        deviceId,
                        variant.Label,
                        attemptNumber,
                        maxConnectionAttempts);
                    continue;
                }

                // On timeout the adapter is disconnected before trying the next casing.
                if (!deviceConnectionEvent.WaitOne(TimeSpan.FromMilliseconds(usbConnectionEventTimeoutMs)))
                {
                    logger.LogWarning(
                        "Connection timed out for device {DeviceId} using serial number {SerialCaseVariant} (attempt {Attempt}/{MaxAttempts})",
                        deviceId,
                        variant.Label,
                        attemptNumber,
                        maxConnectionAttempts);
                    softphoneHandle.Disconnect();
                    continue;
                }

                // Only an explicit ConnectSuccess counts. A ConnectFailed leaves false here and
                // falls through to disconnect and the next casing.
                if (connectionSucceeded == true)
                {
                    connected = true;
                    logger.LogInformation(
                        "Connection established for device {DeviceId} using serial number {SerialCaseVariant} on attempt {Attempt}/{MaxAttempts}",
                        deviceId,
                        variant.Label,
                        attemptNumber,
                        maxConnectionAttempts);
                    return Result<string>.Success();
                }

                logger.LogWarning(
                    "Connection failed for device {DeviceId} using serial number {SerialCaseVariant} (attempt {Attempt}/{MaxAttempts})",
                    deviceId,
                    variant.Label,
                    attemptNumber,
                    maxConnectionAttempts);
                softphoneHandle.Disconnect();
            }
        }

        logger.LogError(
            "Failed to connect to device {DeviceId} after {MaxAttempts} attempt(s)",
            deviceId,
            maxConnectionAttempts);
        return Result<string>.Failure($"Failed to connect to device {deviceId} after {maxConnectionAttempts} attempt(s)");
    }

    /// <summary>
    /// Reads the current and supported protocol flags and maps them. It then makes at most one
    /// change: if Exclusive is active and Replicant is supported, it clears Exclusive; if Exclusive
    /// is inactive but supported, it increments it. A device already on Replicant is left alone.
    /// The local connected holds protocol flags and hides the connection field.
    /// </summary>
    private void ConfigureProtocolMode()
    {
        var connected = softphoneHandle!.GetCurrentProtocol();
        var supported = softphoneHandle.GetSupportedProtocols();
        // Lists, for logging only, each declared InternalProtocol value whose flags are all set in
        // supported.
        var supportedProtocols = Enum.GetValues(typeof(InternalProtocol))
            .Cast<InternalProtocol>()
            .Where(p => supported.HasFlag(p))
            .Select(p => p.ToString());

        protocolMode = MapProtocolMode(connected);
        logger.LogInformation(
            "Connected device {DeviceId} with mapped protocol mode {ProtocolMode}, current protocol {ConnectedProtocol}, available protocols: {SupportedProtocols}",
            deviceId,
            protocolMode,
            connected,
            string.Join(", ", supportedProtocols));

        if (connected.HasFlag(InternalProtocol.Replicant))
        {
            logger.LogInformation(
                "Connected device {DeviceId} is already using Replicant protocol. Leaving protocol state unchanged.",
                deviceId);
            return;
        }

        if (connected.HasFlag(InternalProtocol.Exclusive) && supported.HasFlag(InternalProtocol.Replicant))
        {
            // Reset before sending the command, so only an event that arrives after the command
            // ends the wait.
            exclusiveModeEvent.Reset();
            softphoneHandle.SendInternalCommand(InternalCommand.ExclusiveClear);
            // A timeout is only logged. The protocol is re-read and mapped either way.
            if (!exclusiveModeEvent.WaitOne(TimeSpan.FromMilliseconds(exclusiveModeEventTimeoutMs)))
            {
                logger.LogWarning(
                    "Exclusive mode was not cleared within the expected time for replicant-capable device {DeviceId}",
                    deviceId);
            }

            connected = softphoneHandle.GetCurrentProtocol();
            protocolMode = MapProtocolMode(connected);
            logger.LogInformation(
                "After clearing exclusive mode, connected device {DeviceId} has mapped protocol mode {ProtocolMode}, current protocol {ConnectedProtocol}",
                deviceId,
                protocolMode,
                connected);
            return;
        }

        if (!connected.HasFlag(InternalProtocol.Exclusive) && supported.HasFlag(InternalProtocol.Exclusive))
        {
            exclusiveModeEvent.Reset();
            softphoneHandle.SendInternalCommand(InternalCommand.ExclusiveInc);
            if (!exclusiveModeEvent.WaitOne(TimeSpan.FromMilliseconds(exclusiveModeEventTimeoutMs)))
            {
                logger.LogWarning(
                    "Exclusive mode was not enabled within the expected time for device {DeviceId}",
                    deviceId);
            }

            connected = softphoneHandle.GetCurrentProtocol();
            protocolMode = MapProtocolMode(connected);
            logger.LogInformation(
                "After enabling exclusive mode, connected device {DeviceId} has mapped protocol mode {ProtocolMode}, current protocol {ConnectedProtocol}",
                deviceId,
                protocolMode,
                connected);
            return;
        }

        logger.LogInformation(
            "Connected device {DeviceId} does not require a protocol change. Leaving protocol state unchanged.",
            deviceId);
    }

    /// <summary>
    /// Enum.IsDefined is false for a combination of flags that has no declared member, so such a
    /// value maps to Other. Declared values are converted by number to the DeviceProtocolMode with
    /// the same underlying value.
    /// </summary>
    private static DeviceProtocolMode MapProtocolMode(InternalProtocol protocol)
    {
        if (!Enum.IsDefined(typeof(InternalProtocol), protocol))
        {
            return DeviceProtocolMode.Other;
        }

        return (DeviceProtocolMode)protocol;
    }

    /// <summary>
    /// Builds the connection options, then runs up to maxConnectionAttempts rounds over them. A
    /// refused request moves to the next option. A ConnectFailed cleans up and moves to the next
    /// option, or ends the round after the last one. A timeout cleans up and ends the round,
    /// skipping the remaining options.
    /// </summary>
    private Result<string> TryConnectBluetooth()
    {
        var bleAddress = lcsDeviceDesc.BluetoothAddress;

        // Strip BTH: prefix and reformat to standard MAC address with colons
        if (!string.IsNullOrEmpty(bleAddress) && bleAddress.StartsWith("BTH:"))
        {
            // Example: "BTH:001122AABBCC" becomes "001122AABBCC", then "00:11:22:AA:BB:CC".
            // Because Length / 2 rounds down, an odd trailing character is dropped. An address
            // without the prefix is used unchanged.
            bleAddress = bleAddress.Substring(4);
            bleAddress = string.Join(":", Enumerable.Range(0, bleAddress.Length / 2)
                .Select(i => bleAddress.Substring(i * 2, 2)));
        }

        // macOS prefers name-based BLE connect while Windows prefers BLE address.
        var connectionOptions = GetBluetoothConnectionOptions(bleAddress);

        // With neither an address nor a system name there is nothing to try, so it fails at once,
        // with no retries.
        if (connectionOptions.Count == 0)
        {
            logger.LogError(
                "Bluetooth connection request rejected for device {DeviceId}. No BLE address or device name is available.",
                deviceId);
            return Result<string>.Failure("Bluetooth connection request rejected for device " + deviceId);
        }

        for (var attemptNumber = 1; attemptNumber <= maxConnectionAttempts; attemptNumber++)
        {
            if (attemptNumber > 1)
            {
                Task.Delay(connectionRetryDelayMs).Wait();
                logger.LogInformation(
                    "Retrying Bluetooth connection to device {DeviceId} (attempt {Attempt}/{MaxAttempts})",
                    deviceId,
                    attemptNumber,
                    maxConnectionAttempts);
            }

            for (var optionIndex = 0; optionIndex < connectionOptions.Count; optionIndex++)
            {
                var (connectionMethod, connectionValue, connectAttempt, cleanupAttempt) = connectionOptions[optionIndex];
                // Decides whether a ConnectFailed on this option should try another option or end
                // the round.
                var hasNextOption = optionIndex + 1 < connectionOptions.Count;

                deviceConnectionEvent.Reset();
                connectionSucceeded = null;
                logger.LogInformation(
                    "Bluetooth connection attempt {Attempt}/{MaxAttempts} for device {DeviceId} is using {ConnectionMethod} value '{ConnectionValue}'",
                    attemptNumber,
                    maxConnectionAttempts,
                    deviceId,
                    connectionMethod,
                    connectionValue);

                var connectRequestAccepted = connectAttempt();
                if (!connectRequestAccepted)
                {
                    logger.LogWarning(
                        "Bluetooth {ConnectionMethod} connection request rejected for device {DeviceId} (attempt {Attempt}/{MaxAttempts}, value '{ConnectionValue}')",
                        connectionMethod,
                        deviceId,
                        attemptNumber,
                        maxConnectionAttempts,
                        connectionValue);
                    continue;
                }

                // With defaults a silent device can hold the caller here for 3 × 30000 ms plus 2 ×
                // 1000 ms of pauses.
                if (!deviceConnectionEvent.WaitOne(TimeSpan.FromMilliseconds(bleConnectionEventTimeoutMs)))
                {
                    logger.LogWarning(
                        "Bluetooth {ConnectionMethod} connection timed out for device {DeviceId} (attempt {Attempt}/{MaxAttempts}, value '{ConnectionValue}')",
                        connectionMethod,
                        deviceId,
                        attemptNumber,
                        maxConnectionAttempts,
                        connectionValue);
                    cleanupAttempt();

                    // Timed out without rejection from the SDK. Treat that as a platform-level failure for this
                    // attempt and move on to the next attempt instead of guessing at another connection method.
                    break;
                }

                if (connectionSucceeded == true)
                {
                    connected = true;
                    logger.LogInformation(
                        "Bluetooth connection established for device {DeviceId} using {ConnectionMethod} value '{ConnectionValue}' on attempt {Attempt}/{MaxAttempts}",
                        deviceId,
                        connectionMethod,
                        connectionValue,
                        attemptNumber,
                        maxConnectionAttempts);
                    return Result<string>.Success();
                }

                logger.LogWarning(
                    "Bluetooth {ConnectionMethod} connection failed for device {DeviceId} (attempt {Attempt}/{MaxAttempts}, value '{ConnectionValue}')",
                    connectionMethod,
                    deviceId,
                    attemptNumber,
                    maxConnectionAttempts,
                    connectionValue);
                cleanupAttempt();

                // If the SDK rejected the connection, try the next connection method for the same attempt.
                if (!hasNextOption)
                {
                    break;
                }
            }
        }

        logger.LogError(
            "Failed to connect to Bluetooth device {DeviceId} after {MaxAttempts} attempt(s)",
            deviceId,
            maxConnectionAttempts);
        return Result<string>.Failure($"Failed to connect to Bluetooth device {deviceId} after {maxConnectionAttempts} attempt(s)");
    }

    /// <summary>
    /// Returns zero to two options and skips any value that is empty. On macOS the name comes
    /// before the address; on other platforms the address comes first. The lambdas read
    /// softphoneHandle when they run, so they use the adapter created in ConnectToController. Each
    /// option's cleanup is a plain Disconnect.
    /// </summary>
    private List<(string Label, string ConnectionValue, Func<bool> ConnectAttempt, Action CleanupAttempt)> GetBluetoothConnectionOptions(string? bleAddress)
    {
        var connectionOptions = new List<(string Label, string ConnectionValue, Func<bool> ConnectAttempt, Action CleanupAttempt)>();

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            if (!string.IsNullOrEmpty(lcsDeviceDesc.SystemName))
            {
                connectionOptions.Add(("name", lcsDeviceDesc.SystemName,
                    () => softphoneHandle!.ConnectBleByName(lcsDeviceDesc.SystemName),
                    () => softphoneHandle!.Disconnect()));
            }

            if (!string.IsNullOrEmpty(bleAddress))
            {
                connectionOptions.Add(("address", bleAddress,
                    () => softphoneHandle!.ConnectBle(bleAddress),
                    () => softphoneHandle!.Disconnect()));
            }

            return connectionOptions;
        }

        if (!string.IsNullOrEmpty(bleAddress))
        {
            connectionOptions.Add(("address", bleAddress,
                () => softphoneHandle!.ConnectBle(bleAddress),
                () => softphoneHandle!.Disconnect()));
        }

        if (!string.IsNullOrEmpty(lcsDeviceDesc.SystemName))
        {
            connectionOptions.Add(("name", lcsDeviceDesc.SystemName,
                () => softphoneHandle!.ConnectBleByName(lcsDeviceDesc.SystemName),
                () => softphoneHandle!.Disconnect()));
        }

        return connectionOptions;
    }

    /// <summary>
    /// Used on a failed connect. Handlers are removed before Dispose, so callbacks from the
    /// released adapter no longer reach this instance.
    /// </summary>
    private void CleanupAdapter()
    {
        if (softphoneHandle != null)
        {
            softphoneHandle.OnSoftphoneEvent -= OnCCSDKEvent;
            softphoneHandle.OnInternalSoftphoneEvent -= OnInternalSdkEvent;
            softphoneHandle.Dispose();
            softphoneHandle = null;
        }
        protocolMode = DeviceProtocolMode.None;
    }

    /// <summary>
    /// If not connected, it only logs a warning and returns. Otherwise it sets Idle, clears
    /// exclusive mode for USB, unsubscribes, disconnects, then disposes. The comment below explains
    /// why unsubscribing must come before Disconnect.
    /// </summary>
    internal void DisconnectController()
    {
        lock (connectionLock)
        {
            if (!connected)
            {
                logger.LogWarning("DisconnectController() called but device is not connected. {DeviceId}", deviceId);
                return;
            }

            logger.LogInformation("DisconnectController() called for device {DeviceId}", deviceId);

            // Tells the device the call is idle while the link is still open.
            softphoneHandle?.SetCallState(CallState.Idle);

            if (!isBluetooth)
            {
                // Disable exclusive mode to restore mass storage on USB devices
                // In Bluetooth devices there's no exclusive mode to disable
                softphoneHandle?.SendInternalCommand(InternalCommand.ExclusiveClear);
            }

            // Unregister SDK event callbacks before closing the HID connection.
            // After InternalCommand.SET_EXCLUSIVE_MODE_ON the SDK fires an
            // InternalProtocol event when the BCD device resets to its mass-storage
            // PID (081E).  That callback then tries to open a new HID connection
            // with the same context after Disconnect() has already closed it,
            // causing a kernel NULL-pointer crash (FFFFFFFFC0000005) in HidDLL.dll.
            if (softphoneHandle != null)
            {
                softphoneHandle.OnSoftphoneEvent -= OnCCSDKEvent;
                softphoneHandle.OnInternalSoftphoneEvent -= OnInternalSdkEvent;
            }

            softphoneHandle?.Disconnect();

            // The state is cleared under the lock before disposal, so a following
            // ConnectToController starts from scratch.
            connected = false;
            protocolMode = DeviceProtocolMode.None;
            softphoneHandle?.Dispose();
            systemAudioDevice?.SetDeactivated();
            softphoneHandle = null;
            // Drops the stored logging callback. ConfigureLoggingHandler installs a new one on the
            // next connect.
            logHandlerDelegate = null;
            systemAudioDevice = null;

            // IMPORTANT: Ending a call in CCSDK does not stop the audio sampling of the system device.
            // Explicitly close and disconnect the microphone controller to ensure audio stops when call ends.
            if (isBluetooth)
            {
                microphoneController?.Close();
                microphoneController?.Disconnect();
            }

            logger.LogInformation("DisconnectController() completed for device {DeviceId}", deviceId);
        }
    }

    /// <summary>
    /// Active, ActiveAndHeld, ActiveAndIncoming and Outgoing open the microphone. Held, Idle and
    /// Incoming close it. The microphone call happens even when no adapter exists, while the SDK
    /// call state is skipped.
    /// </summary>
    public void Active()
    {
        microphoneController?.Open();
        softphoneHandle?.SetCallState(CallState.Active);
    }

    public void ActiveAndHeld()
    {
        microphoneController?.Open();
        softphoneHandle?.SetCallState(CallState.ActiveAndHeld);
    }

    public void ActiveAndIncoming()
    {
        microphoneController?.Open();
        softphoneHandle?.SetCallState(CallState.ActiveAndIncoming);
    }

    public void Held()
    {
        microphoneController?.Close();
        softphoneHandle?.SetCallState(CallState.Held);
    }

    public void Idle()
    {
        microphoneController?.Close();
        softphoneHandle?.SetCallState(CallState.Idle);
    }

    public void Incoming()
    {
        microphoneController?.Close();
        softphoneHandle?.SetCallState(CallState.Incoming);
    }

    public void Outgoing()
    {
        microphoneController?.Open();
        softphoneHandle?.SetCallState(CallState.Outgoing);
    }

    /// <summary>
    /// Only queues the request. The processor runs ProcessMuteCommand for one command at a time. A
    /// false return from Post is only logged.
    /// </summary>
    public void Muted()
    {
        if (!muteCommandHandler.Post(MuteCommand.Mute))
        {
            logger.LogWarning("Failed to post mute command for device {DeviceId}", deviceId);
        }
    }

    public void Unmuted()
    {
        if (!muteCommandHandler.Post(MuteCommand.Unmute))
        {
            logger.LogWarning("Failed to post unmute command for device {DeviceId}", deviceId);
        }
    }

    /// <summary>
    /// Uses the default 500 ms gap and 50 ms cooldown.
    /// </summary>
    private async Task ProcessMuteCommand(MuteCommand command)
    {
        await ProcessMuteCommand(command, DELAY_BETWEEN_AUDIO_DEVICE_MUTE_STATE_CHANGE_AND_CCSDK_MUTE_COMMAND_MS, DEFAULT_MUTE_COOLDOWN_MS).ConfigureAwait(false);
    }

    /// <summary>
    /// Each command takes about delay plus cooldown. With the defaults, a Mute then an Unmute
    /// queued together run like this: system muted at 0 ms, SDK muted at 500 ms, system unmuted at
    /// 550 ms, SDK unmuted at 1050 ms.
    /// </summary>
    internal async Task ProcessMuteCommand(MuteCommand command, int delayBetweenSystemDeviceAndCCSDKMuteCommandMs, int muteUnmuteCooldownMs)
    {
        switch (command)
        {
            case MuteCommand.Mute:
                await Muted(delayBetweenSystemDeviceAndCCSDKMuteCommandMs).ConfigureAwait(false);
                break;
            case MuteCommand.Unmute:
                await Unmuted(delayBetweenSystemDeviceAndCCSDKMuteCommandMs).ConfigureAwait(false);
                break;
            default:
                logger.LogWarning("Received unknown mute command {Command} for device {DeviceId}", command, deviceId);
                break;
        }

        await Task.Delay(muteUnmuteCooldownMs).ConfigureAwait(false);
    }

    /// <summary>
    /// The system audio device is muted first; the SDK mute state follows delayMs later. If there
    /// is no adapter, only the system device changes.
    /// </summary>
    internal async Task Muted(int delayMs)
    {
        MuteSystemAudioDevice();
        await Task.Delay(delayMs).ConfigureAwait(false);
        softphoneHandle?.SetMuteState(true);
        logger.LogInformation("Device {DeviceId} is muted", deviceId);
    }

    internal async Task Unmuted(int delayMs)
    {
        UnmuteSystemAudioDevice();
        await Task.Delay(delayMs).ConfigureAwait(false);
        softphoneHandle?.SetMuteState(false);
        logger.LogInformation("Device {DeviceId} is unmuted", deviceId);
    }

    /// <summary>
    /// Passes the command straight to the adapter. It does nothing when not connected.
    /// </summary>
    public void SendInternalCommand(InternalCommand command)
    {
        softphoneHandle?.SendInternalCommand(command);
    }

    // Registered with CCSDK, when a relevant event occurs it will be forwarded here.
    internal void OnCCSDKEvent(SdkEvent sdkEvent, uint handle)
    {
        logger.LogInformation("Device --> App: {sdkEvent}. {DeviceId}", sdkEvent, deviceId);

        // Do not queue mute/unmute commands from SDK events, since we already do it from
        // OnUnmuteNotification/OnMuteNotification via Windows Core Audio API and want to avoid double-processing.
        // Also, filter out duplicate mute/unmute commands that already exist in the queue.
        // We do not throw out all mute/unmute SdkEvents since we can have situations in the future where
        // a device has its own mute/unmute button and we want to handle those events.
        // Mute notification events may also come from macOS when the app handles the audio device,
        // while mute state changes happen from the softphone softkey.
        switch (sdkEvent)
        {
            case SdkEvent.Unmute:
            case SdkEvent.Mute:
                // Example: Muted() queues Mute, and the device then reports SdkEvent.Mute while
                // that command is still pending, so the event is dropped. Once the command has
                // run, a later Mute event is queued and raises Mute.
                if (muteCommandHandler.Contains(sdkEvent == SdkEvent.Mute ? MuteCommand.Mute : MuteCommand.Unmute))
                {
                    logger.LogInformation("Ignoring {SdkEvent} event from CCSDK for device {DeviceId} since it's already in the queue.", sdkEvent, deviceId);
                }
                else
                {
                    sdkEventHandler.Post(sdkEvent);
                }
                break;
            case SdkEvent.ConnectSuccess:
            case SdkEvent.ConnectFailed:
                ProcessSdkEvent(sdkEvent);
                break;
            default:
                sdkEventHandler.Post(sdkEvent);
                break;
        }
    }

    /// <summary>
    /// Events without a case here are only logged. Public events with no subscribers are skipped by
    /// ?.Invoke.
    /// </summary>
    internal void ProcessSdkEvent(SdkEvent sdkEvent)
    {

        logger.LogInformation("Processing SDK event {sdkEvent} for device {DeviceId}", sdkEvent, deviceId);
        switch (sdkEvent)
        {
            case SdkEvent.ConnectSuccess:
                // The outcome is stored before Set, so the waiting loop reads the result of this
                // event when it wakes.
                connectionSucceeded = true;
                deviceConnectionEvent.Set();
                break;
            case SdkEvent.ConnectFailed:
                // This event occurs for two reasons:
                // 1) Null connection handle - occurs during initial BLE connect. Connection attempt failed.
                // 2) Connection rejected - occurs when another device is connected while we also try to connect.
                //    We can also get this after BLE connection handshake timeout if the device has already connected.
                connectionSucceeded = false;
                deviceConnectionEvent.Set();
                break;
            case SdkEvent.Disconnect:
                Disconnect?.Invoke();
                break;
            case SdkEvent.Answer:
                Answer?.Invoke();
                break;
            case SdkEvent.Reject:
                Reject?.Invoke();
                break;
            case SdkEvent.Hold:
                Hold?.Invoke();
                break;
            case SdkEvent.Resume:
                Resume?.Invoke();
                break;
            case SdkEvent.Redial:
                Redial?.Invoke();
                break;
            case SdkEvent.Flash:
                Flash?.Invoke();
                break;
            case SdkEvent.Mute:
                Mute?.Invoke();
                break;
            case SdkEvent.Unmute:
                Unmute?.Invoke();
                break;
            case SdkEvent.Terminate:
                Terminate?.Invoke();
                break;
        }
    }

    /// <summary>
    /// The exclusive mode results are handled right away, because ConfigureProtocolMode is blocked
    /// waiting for them. All others go through the sequential internal processor.
    /// </summary>
    private void OnInternalSdkEvent(InternalEvent internalEvent, uint handle)
    {
        logger.LogDebug("Device --> App: {internalEvent}. {DeviceId}", internalEvent, deviceId);

        switch (internalEvent)
        {
            case InternalEvent.ExclusiveEnabled:
            case InternalEvent.ExclusiveDisabled:
                ProcessInternalSdkEvent(internalEvent);
                break;
            default:
                internalSdkEventHandler.Post(internalEvent);
                break;
        }
    }

    /// <summary>
    /// Volume key reports are forwarded to the system audio device only while one is stored after
    /// connect. Routing link changes are only logged. Any other event is passed on to
    /// InternalEventReceived with deviceId.
    /// </summary>
    internal void ProcessInternalSdkEvent(InternalEvent internalEvent)
    {
        logger.LogDebug("Device --> App: {InternalEvent}. {DeviceId}", internalEvent, deviceId);

        // Handle exclusive mode toggle completion.
        switch (internalEvent)
        {
            case InternalEvent.ExclusiveEnabled:
                logger.LogInformation("Exclusive mode enabled for device {DeviceId}", deviceId);
                exclusiveModeEvent.Set();
                break;
            case InternalEvent.ExclusiveDisabled:
                logger.LogInformation("Exclusive mode disabled for device {DeviceId}", deviceId);
                exclusiveModeEvent.Set();
                break;
            case InternalEvent.HID2VolumeUp:
                systemAudioDevice?.VolumeUp();
                break;
            case InternalEvent.HID2VolumeDown:
                systemAudioDevice?.VolumeDown();
                break;
            case InternalEvent.HID2VoipRoutingLinkUp:
                logger.LogInformation("HID2 VoIP routing link up for device {DeviceId}", deviceId);
                break;
            case InternalEvent.HID2VoipRoutingLinkDown:
                logger.LogInformation("HID2 VoIP routing link down for device {DeviceId}", deviceId);
                break;
            default:
                InternalEventReceived?.Invoke(deviceId, internalEvent);
                break;
        }
    }

    /// <summary>
    /// Every state first goes through Active, which opens the microphone and sets Active on the
    /// SDK, before the target state is applied. Example: Held opens and then closes the microphone,
    /// and ends with SDK state Held. Outgoing is applied as Active. Any unlisted value falls back
    /// to Idle.
    /// </summary>
    public void SyncDeviceToState(CallState state)
    {
        Active();
        switch (state)
        {
            case CallState.Idle:
                Idle();
                break;
            case CallState.Held:
                Held();
                break;
            case CallState.Active:
                Active();
                break;
            case CallState.Incoming:
                Incoming();
                break;
            case CallState.ActiveAndIncoming:
                ActiveAndIncoming();
                break;
            case CallState.ActiveAndHeld:
                ActiveAndHeld();
                break;
            case CallState.Outgoing:
                Active();
                break;
            default:
                Idle();
                break;
        }
    }

    /// <summary>
    /// The log line is written even when no system audio device is stored.
    /// </summary>
    private void MuteSystemAudioDevice()
    {
        systemAudioDevice?.SetMuted(true);
        logger.LogInformation("System audio device {DeviceId} is muted", deviceId);
    }

    private void UnmuteSystemAudioDevice()
    {
        systemAudioDevice?.SetMuted(false);
        logger.LogInformation("System audio device {DeviceId} is unmuted", deviceId);
    }
}
