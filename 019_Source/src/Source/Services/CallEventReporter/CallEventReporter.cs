/*
 * Declares disposable outbound reporting of call events, in-call state and per-device mute state.
 */
using System;
using CallControl.Calls;

namespace CallControl.Services.CallEventReporter;
public interface ICallEventReporter : IDisposable
{
    void ReportCallEvent(CallInfo callInfo);
    void ReportInCallStateChanged(bool isInCall);
    void ReportDeviceMuteStateChanged(string deviceId, bool isMuted);
}
