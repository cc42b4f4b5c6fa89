/*
 * Declares the disposable client for LensControlService. Start and Stop control it, and
 * IsConnected reports its state. The Send methods push call events, in-call state, softphone
 * registration and status, mute state, setting filters and setting requests. Its events deliver
 * connection changes, device list and device changes, softphone messages and device settings.
 */
using System;
using LensControlService.LensServiceApi.Messages;

namespace CallControl.Services.LcsConnection;

public interface ILcsClientService : IDisposable
{
    string AppName { get; }
    string ServiceName { get; }
    string ServiceVersion { get; }
    string AppSessionId { get; }
    bool IsConnected { get; }

    void Start();
    void Stop();

    void SendCallEvent(CallEvent callEvent);
    void SendInCallState(bool isInCall);
    /// <summary>
    /// Returns nothing; DeviceListReceived is the event here that carries a DeviceList.
    /// </summary>
    void SendGetDeviceList();
    void SendRegisterSoftphones(RegisterSoftphones softphones);
    void SendSoftphoneStatus(SoftphoneStatus status);
    void SendDeviceMuteState(string deviceId, bool isMuted);
    void SendModifyDeviceSettingUpdateFilter(ModifyDeviceSettingUpdateFilter filter);
    /// <summary>
    /// Also void; DeviceSettingReceived is the event that carries DeviceSetting messages.
    /// </summary>
    void SendGetDeviceSetting(string deviceId, string settingName);

    event Action Connected;
    event Action Disconnected;
    event Action ClientRegistered;
    event Action<DeviceList> DeviceListReceived;
    event Action<DeviceUpdated> DeviceUpdatedReceived;
    event Action<DeviceAttached> DeviceAttachedReceived;
    event Action<DeviceDetached> DeviceDetachedReceived;
    event Action<SoftphonesRegistered> SoftphonesRegisteredReceived;
    event Action<SoftphoneControl> SoftphoneControlReceived;
    event Action<DeviceSetting> DeviceSettingReceived;
}
