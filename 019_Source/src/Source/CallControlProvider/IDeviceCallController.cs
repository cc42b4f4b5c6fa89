/*
 * Declares a disposable per-device call controller. Parameterless events report call and mute
 * actions, the state methods set call and mute state, and ProtocolMode reports a
 * DeviceProtocolMode.
 */
using System;

namespace CallControl.CallControlProvider;

public interface IDeviceCallController : IDisposable
{
    event Action Answer;
    event Action Terminate;
    event Action Reject;
    event Action Hold;
    event Action Resume;
    event Action Redial;
    event Action Flash;
    event Action Mute;
    event Action Unmute;
    event Action<string, CallControlSDK.InternalEvent> InternalEventReceived;

    DeviceProtocolMode ProtocolMode { get; }

    void SendInternalCommand(CallControlSDK.InternalCommand command);
    void Idle();
    void Incoming();
    void Outgoing();
    void Active();
    void ActiveAndIncoming();
    void ActiveAndHeld();
    void Held();
    void Muted();
    void Unmuted();
    /// <summary>
    /// Takes the SDK's CallState type, not CallControl.Calls.CallState.
    /// </summary>
    void SyncDeviceToState(CallControlSDK.CallState state);
}
