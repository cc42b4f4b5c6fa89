/*
 * Declares a disposable wrapper over a CallControlSDK softphone connection. It connects by serial
 * number or through ConnectBle and ConnectBleByName, pushes call and mute state, sends internal
 * commands, queries protocols, and raises SDK softphone and internal events.
 */
using System;

namespace CallControl.CallControlProvider;

public interface ICallControlSoftphoneAdapter : IDisposable
{
    event CallControlSDK.SoftphoneEventHandlerDelegate OnSoftphoneEvent;
    event CallControlSDK.InternalEventHandlerDelegate OnInternalSoftphoneEvent;

    bool Connect(string serialNumber);
    bool ConnectBle(string bleAddress);
    bool ConnectBleByName(string name);
    void Disconnect();
    void SetCallState(CallControlSDK.CallState callState);
    void SetMuteState(bool muted);
    bool SetHid2HostVolControl(bool enabled);
    void SendInternalCommand(CallControlSDK.InternalCommand command);
    CallControlSDK.InternalProtocol GetSupportedProtocols();
    CallControlSDK.InternalProtocol GetCurrentProtocol();
}
