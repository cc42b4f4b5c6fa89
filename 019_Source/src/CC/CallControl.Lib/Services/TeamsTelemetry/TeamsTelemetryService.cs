/*
 * Turns headset call-status changes into Teams call telemetry. An Active update on a device whose
 * controller runs the Replicant or VoipCallCoordinator protocol starts one tracked call and
 * reports it Connected with in-call true. The matching Idle, after a three-second grace period, or
 * a disconnect of that device reports it Disconnected with its duration and in-call false. A
 * Ringing update leaves a per-device Incoming hint that the next Active consumes as the call
 * direction. At most one call is tracked at a time, and trackedCallLock guards the tracked call,
 * the grace timer and the hint map, which event handlers and the timer callback both touch.
 */
using CallControl.Calls;
using CallControl.CallControlProvider;
using CallControl.Devices;
using CallControl.Events;
using CallControl.Services.CallEventReporter;
using CallControl.Services.LcsEventHandler;
using CallControl.Softphones;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using LensControlService.Utilities;

namespace CallControl.Services.TeamsTelemetry;

/// <summary>
/// Drives Teams telemetry from headset call-status updates.
/// </summary>
public sealed class TeamsTelemetryService : IDisposable
{
    /// <summary>
    /// How long an Idle waits before the call is ended; an Active from the same device within this
    /// window cancels the timer and keeps the call.
    /// </summary>
    private static readonly TimeSpan IdleResumeGracePeriod = TimeSpan.FromSeconds(3);

    private readonly ILogger<TeamsTelemetryService> logger;
    private readonly ILcsEventHandler lcsEventHandler;
    private readonly ILcsDeviceSnapshotProvider lcsDeviceSnapshotProvider;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly ICallStateRegistry callStateRegistry;
    private readonly ICallEventReporter callEventReporter;
    private readonly TimeProvider timeProvider;

    private readonly object trackedCallLock = new();
    /// <summary>
    /// Ringing hints keyed case-insensitively by device id; an entry is removed when an Active
    /// consumes it, or on an Idle or a disconnect of that device.
    /// </summary>
    private readonly Dictionary<string, CallDirection> pendingDirectionHintsByDeviceId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The single call currently reported as in progress, or null; set only by HandleActiveStatus
    /// and cleared by FinalizeIdleCall or OnDeviceDisconnected.
    /// </summary>
    private TrackedTelemetryCall? trackedCall;
    /// <summary>
    /// Non-null only while an Idle grace period is pending for trackedCall.
    /// </summary>
    private ITimer? idleGraceTimer;
    /// <summary>
    /// 0 until Dispose runs, then 1; the Interlocked exchange makes any later Dispose return at
    /// once.
    /// </summary>
    private int disposed;

    public TeamsTelemetryService(
        ILogger<TeamsTelemetryService> logger,
        ILcsEventHandler lcsEventHandler,
        ILcsDeviceSnapshotProvider lcsDeviceSnapshotProvider,
        IDeviceConnectionService deviceConnectionService,
        ICallStateRegistry callStateRegistry,
        ICallEventReporter callEventReporter,
        TimeProvider? timeProvider = null)
    {
        this.logger = logger;
        this.lcsEventHandler = lcsEventHandler;
        this.lcsDeviceSnapshotProvider = lcsDeviceSnapshotProvider;
        this.deviceConnectionService = deviceConnectionService;
        this.callStateRegistry = callStateRegistry;
        this.callEventReporter = callEventReporter;
        // An injected TimeProvider drives both the grace timer and call durations; without one the
        // system clock is used.
        this.timeProvider = timeProvider ?? TimeProvider.System;

        // Subscriptions start in the constructor, so updates can arrive as soon as the object
        // exists; Dispose removes both.
        lcsEventHandler.HeadsetCallStatusChanged += HandleHeadsetCallStatusChanged;
        deviceConnectionService.DeviceDisconnected += OnDeviceDisconnected;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        lcsEventHandler.HeadsetCallStatusChanged -= HandleHeadsetCallStatusChanged;
        deviceConnectionService.DeviceDisconnected -= OnDeviceDisconnected;

        // Stops a pending grace timer; the tracked call itself is neither reported nor cleared
        // here.
        lock (trackedCallLock)
        {
            idleGraceTimer?.Dispose();
            idleGraceTimer = null;
        }

        GC.SuppressFinalize(this);
    }

    private void HandleHeadsetCallStatusChanged(HeadsetCallStatusChanged statusChanged)
    {
        try
        {
            logger.LogInformation(
                "Handling headset call status update for device {DeviceId} with state {State}.",
                statusChanged.DeviceId,
                statusChanged.State);

            if (string.IsNullOrWhiteSpace(statusChanged.DeviceId))
            {
                logger.LogWarning("Headset call status update is missing deviceId and will be ignored.");
                return;
            }

            // Device lookup compares ids case-insensitively, like every other device-id comparison
            // in this class.
            var deviceDescriptor = lcsDeviceSnapshotProvider.GetDevices().FirstOrDefault(d =>
                string.Equals(d.DeviceId, statusChanged.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (deviceDescriptor is null)
            {
                logger.LogWarning(
                    "Headset call status update received for unknown device {DeviceId}.",
                    statusChanged.DeviceId);
                return;
            }

            // An update from a device whose ParentId names another device in the snapshot is
            // attributed to that parent, so tracking, hints and reports all use the parent's id
            // and path.
            var parentDescriptor = lcsDeviceSnapshotProvider.GetDevices().FirstOrDefault(d =>
                string.Equals(d.DeviceId, deviceDescriptor.ParentId, StringComparison.OrdinalIgnoreCase));
            var effectiveDescriptor = parentDescriptor ?? deviceDescriptor;
            if (string.IsNullOrWhiteSpace(effectiveDescriptor.DevicePath))
            {
                logger.LogWarning(
                    "Headset call status update received for device {DeviceId} without a usable device path.",
                    statusChanged.DeviceId);
                return;
            }

            // The controller is looked up for the effective device, and its protocol mode decides
            // whether the update is handled at all.
            var controllerResult = deviceConnectionService.GetController(effectiveDescriptor.DeviceId);
            if (controllerResult.IsFailure)
            {
                logger.LogWarning(
                    "Failed to resolve connected controller for device {DeviceId}: {Error}",
                    effectiveDescriptor.DeviceId,
                    controllerResult.Error);
                return;
            }

            var controller = controllerResult.Value;
            switch (controller.ProtocolMode)
            {
                case DeviceProtocolMode.Replicant:
                case DeviceProtocolMode.VoipCallCoordinator:
                    switch (statusChanged.State)
                    {
                        case HeadsetCallStatusState.Active:
                            HandleActiveStatus(effectiveDescriptor);
                            break;
                        case HeadsetCallStatusState.Ringing:
                            HandleRingingStatus(effectiveDescriptor.DeviceId);
                            break;
                        case HeadsetCallStatusState.Idle:
                            HandleIdleStatus(effectiveDescriptor.DeviceId);
                            break;
                    }

                    break;

                default:
                    logger.LogWarning(
                        "Headset call status update received for device {DeviceId} running unsupported protocol mode {ProtocolMode}.",
                        effectiveDescriptor.DeviceId,
                        controller.ProtocolMode);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so a failure here does not propagate back to
            // whatever raised the event.
            logger.LogError(
                ex,
                "HandleHeadsetCallStatusChanged() failed for device {DeviceId}",
                statusChanged.DeviceId);
        }
    }

    private void HandleActiveStatus(LcsDeviceDescriptor deviceDescriptor)
    {
        // The Ringing hint is consumed before any early return, so an Active that is ignored still
        // discards it; with no hint the direction is None.
        var direction = ConsumePendingDirection(deviceDescriptor.DeviceId);

        // A call already in the call-state registry takes priority, and no telemetry call is
        // started for it.
        var inProgressCall = callStateRegistry.GetInProgressCall();
        if (inProgressCall is not null)
        {
            logger.LogWarning(
                "Active headset call status received for device {DeviceId} while CC is already tracking in-progress call {CallId}.",
                deviceDescriptor.DeviceId,
                inProgressCall.Id);
            return;
        }

        string callId;
        lock (trackedCallLock)
        {
            if (trackedCall is not null)
            {
                // Re-pick within the idle-resume grace window — Teams sometimes emits 0→1 immediately
                // after a 1→0, and without a grace period we'd report call_ended/in_call=false followed
                // by fresh call_started/in_call=true telemetry events for what is really one call.
                if (idleGraceTimer is not null && string.Equals(trackedCall.DeviceDescriptor.DeviceId, deviceDescriptor.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    idleGraceTimer.Dispose();
                    idleGraceTimer = null;
                    logger.LogInformation(
                        "Device {DeviceId} resumed within the idle grace period; continuing to track call {CallId}.",
                        deviceDescriptor.DeviceId,
                        trackedCall.CallId);
                    return;
                }

                // An Active from another device, or a repeated Active with no pending Idle, is
                // ignored while a call is tracked.
                logger.LogWarning(
                    "Active headset call status received for device {DeviceId} while Teams telemetry is already tracking call {CallId}.",
                    deviceDescriptor.DeviceId,
                    trackedCall.CallId);
                return;
            }

            // Each telemetry call gets a fresh GUID id and a UTC start time from which its
            // duration is later computed.
            callId = Guid.NewGuid().ToString();
            trackedCall = new TrackedTelemetryCall(
                deviceDescriptor,
                callId,
                direction,
                timeProvider.GetUtcNow().UtcDateTime);
        }

        // Reports run after the lock is released, so reporter calls never hold trackedCallLock;
        // the start is reported with duration 0.
        callEventReporter.ReportCallEvent(CreateCallInfo(callId, deviceDescriptor.DevicePath, direction, CallStateName.Connected, 0));
        callEventReporter.ReportInCallStateChanged(true);
    }

    private void HandleRingingStatus(string deviceId)
    {
        lock (trackedCallLock)
        {
            // Overwrites any earlier hint, so repeated Ringing updates still leave a single
            // Incoming hint.
            pendingDirectionHintsByDeviceId[deviceId] = CallDirection.Incoming;
        }
    }

    private void HandleIdleStatus(string deviceId)
    {
        TrackedTelemetryCall? callPendingIdle;
        int durationMilliseconds;

        lock (trackedCallLock)
        {
            // The hint is dropped even when no call is tracked, so a ring that ends in Idle leaves
            // no direction for a later Active.
            pendingDirectionHintsByDeviceId.Remove(deviceId);

            if (trackedCall is null)
            {
                logger.LogWarning(
                    "Idle headset call status received for device {DeviceId} but no Teams telemetry call is being tracked.",
                    deviceId);
                return;
            }

            if (!string.Equals(trackedCall.DeviceDescriptor.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning(
                    "Idle headset call status received for device {DeviceId} while Teams telemetry is tracking device {TrackedDeviceId}.",
                    deviceId,
                    trackedCall.DeviceDescriptor.DeviceId);
                return;
            }

            if (idleGraceTimer is not null)
            {
                // Already waiting out the grace period from a prior Idle; don't reset the timer.
                return;
            }

            callPendingIdle = trackedCall;
            // Duration is measured at the Idle, not when the timer fires, and clamped at 0 if the
            // clock moved backwards; e.g. start at 0 s and Idle at 5.25 s give 5250 ms, although
            // the report goes out about 3 s later.
            durationMilliseconds = (int)Math.Max(
                0,
                (timeProvider.GetUtcNow().UtcDateTime - trackedCall.StartedAt).TotalMilliseconds);
            // One-shot timer: due after the grace period, with an infinite period so it never
            // repeats; the callback captures this call and its duration.
            idleGraceTimer = timeProvider.CreateTimer(
                _ => FinalizeIdleCall(callPendingIdle, durationMilliseconds),
                null,
                IdleResumeGracePeriod,
                Timeout.InfiniteTimeSpan);
        }
    }

    private void FinalizeIdleCall(TrackedTelemetryCall callPendingIdle, int durationMilliseconds)
    {
        try
        {
            ITimer? timerToDispose;
            lock (trackedCallLock)
            {
                // Ends the call only if trackedCall is still the object captured when the timer
                // was set; if a disconnect already ended it, or a newer call replaced it, nothing
                // is reported.
                if (!ReferenceEquals(trackedCall, callPendingIdle))
                {
                    return;
                }

                timerToDispose = idleGraceTimer;
                trackedCall = null;
                idleGraceTimer = null;
            }

            // The timer is disposed and the call reported outside the lock.
            timerToDispose?.Dispose();
            CompleteTrackedCall(callPendingIdle, durationMilliseconds);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "FinalizeIdleCall() failed for device {DeviceId}",
                callPendingIdle.DeviceDescriptor.DeviceId);
        }
    }

    private void OnDeviceDisconnected(string deviceId)
    {
        TrackedTelemetryCall? completedCall = null;
        ITimer? timerToDispose = null;
        lock (trackedCallLock)
        {
            pendingDirectionHintsByDeviceId.Remove(deviceId);
            // Only a disconnect of the tracked device ends the call, and it ends at once,
            // bypassing any pending grace period.
            if (trackedCall is not null && string.Equals(trackedCall.DeviceDescriptor.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                completedCall = trackedCall;
                timerToDispose = idleGraceTimer;
                trackedCall = null;
                idleGraceTimer = null;
            }
        }

        timerToDispose?.Dispose();

        if (completedCall is null)
        {
            return;
        }

        logger.LogWarning(
            "Device {DeviceId} disconnected while Teams telemetry call {CallId} was being tracked; ending call and clearing in-call state.",
            deviceId,
            completedCall.CallId);

        // Duration runs to the disconnect time, clamped at 0.
        var durationMilliseconds = (int)Math.Max(
            0,
            (timeProvider.GetUtcNow().UtcDateTime - completedCall.StartedAt).TotalMilliseconds);
        CompleteTrackedCall(completedCall, durationMilliseconds);
    }

    /// <summary>
    /// Shared end path: reports Disconnected with the given duration and the direction recorded at
    /// start, then clears the in-call state.
    /// </summary>
    private void CompleteTrackedCall(TrackedTelemetryCall completedCall, int durationMilliseconds)
    {
        callEventReporter.ReportCallEvent(CreateCallInfo(
            completedCall.CallId,
            completedCall.DeviceDescriptor.DevicePath,
            completedCall.Direction,
            CallStateName.Disconnected,
            durationMilliseconds));
        callEventReporter.ReportInCallStateChanged(false);
    }

    /// <summary>
    /// Reads and removes the hint in one locked step, so each hint is used by at most one Active.
    /// </summary>
    private CallDirection ConsumePendingDirection(string deviceId)
    {
        lock (trackedCallLock)
        {
            if (pendingDirectionHintsByDeviceId.TryGetValue(deviceId, out var direction))
            {
                pendingDirectionHintsByDeviceId.Remove(deviceId);
                return direction;
            }
        }

        return CallDirection.None;
    }

    /// <summary>
    /// Every report is attributed to the Teams plugin as a public line with no user action; only
    /// id, path, direction, state and duration vary.
    /// </summary>
    private static CallInfo CreateCallInfo(
        string callId,
        string devicePath,
        CallDirection direction,
        CallStateName stateName,
        int durationMilliseconds) => new()
        {
            PluginGuid = PluginGuid.TEAMS,
            Id = callId,
            DevicePath = devicePath,
            Direction = direction,
            DurationMilliseconds = durationMilliseconds,
            LineType = CallLineType.Public,
            StateName = stateName,
            UserAction = CallUserAction.None
        };

    /// <summary>
    /// Immutable snapshot of a tracked call; FinalizeIdleCall compares it by reference, not by
    /// value.
    /// </summary>
    private sealed record TrackedTelemetryCall(
        LcsDeviceDescriptor DeviceDescriptor,
        string CallId,
        CallDirection Direction,
        DateTime StartedAt);
}
