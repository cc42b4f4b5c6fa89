/*
 * Declares HeadsetCallStatusState and a disposable handler, controlled by Start and Stop, that
 * raises registration, headset call status, quick disconnect and keep-link-up events.
 */
using System;

namespace CallControl.Services.LcsEventHandler;

/// <summary>
/// Idle is the zero default.
/// </summary>
public enum HeadsetCallStatusState
{
    Idle = 0,
    Active = 1,
    Ringing = 2
}

public interface ILcsEventHandler : IDisposable
{
    string AppName { get; }
    string ServiceName { get; }
    string ServiceVersion { get; }

    event Action ClientRegistered;
    event Action<HeadsetCallStatusChanged> HeadsetCallStatusChanged;
    event Action<QuickDisconnectAction> QuickDisconnectHoldResume;
    event Action<KeepLinkUpSettingChanged> KeepLinkUpSettingChanged;

    void Start();
    void Stop();
}
