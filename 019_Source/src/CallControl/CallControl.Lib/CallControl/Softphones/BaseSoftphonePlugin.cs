using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace CallControl.Softphones;

// Abstract base class — must be implemented by plugins
public abstract class BaseSoftphonePlugin : ISoftphonePlugin, IDisposable
{
    private readonly Guid _pluginGuid;
    private readonly PluginId _pluginId;
    private readonly string _pluginName;

    /// <summary>
    /// Version of plugin main project.
    /// </summary>
    public abstract string PluginVersion { get; }

    /// <summary>
    /// Every event raised through the On* helpers carries the GUID given here, so it is what
    /// subscribers use to tell plugins apart.
    /// </summary>
    protected BaseSoftphonePlugin(Guid pluginGuid, PluginId pluginId, string pluginName)
    {
        _pluginGuid = pluginGuid;
        _pluginId = pluginId;
        _pluginName = pluginName;
    }

    /// <summary>
    /// Identity values are fixed at construction and never change for the life of the instance.
    /// </summary>
    public Guid PluginGuid => _pluginGuid;
    public PluginId PluginId => _pluginId;
    public string PluginName => _pluginName;

    /// <summary>
    /// Fired when the call is asked for call muted in this plugin.
    /// </summary>
    public event Action<Guid>? Muted = null;

    /// <summary>
    /// Fired when the call is asked for call unmuted in this plugin.
    /// </summary>
    public event Action<Guid>? Unmuted = null;

    /// <summary>
    /// Fired when the call is ringing (incoming call).
    /// </summary>
    public event Action<Guid, Guid>? IncomingCallRinging = null;

    /// <summary>
    /// Fired when the call is ringing (outgoing call).
    /// </summary>
    public event Action<Guid, Guid>? OutgoingCallStarted = null;

    /// <summary>
    /// Fired when the call is accepted. GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallAccepted).
    /// </summary>
    public event Action<Guid, Guid>? CallAccepted = null;

    /// <summary>
    /// Fired when the call is answered (OnCallAccepted or OnCallDeclined). GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallAccepted).
    /// </summary>
    public event Action<Guid, Guid>? CallAcceptedOrDeclined = null;

    /// <summary>
    /// Fired when the call is put on hold. GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallHold).
    /// </summary>
    public event Action<Guid, Guid>? CallHeld = null;

    /// <summary>
    /// Fired when the call is resumed from hold. GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallitResume).
    /// </summary>
    public event Action<Guid, Guid>? CallResumed = null;

    /// <summary>
    /// Fired when the call is terminated. GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallTerminated).
    /// </summary>
    public event Action<Guid, Guid>? CallEnded = null;

    /// <summary>
    /// Fired when a modal dialog appears in the softphone UI asking the user to confirm ending the call. GUID of the call (nativeCallId, usually is different than Guid in JSON OnCallTerminated).
    /// </summary>
    public event Action<Guid, Guid>? EndCallConfirmationShowed = null;

    /// <summary>
    /// Fired when there are no any calls in this plugin.
    /// </summary>
    public event Action<Guid>? AllCallsEnded = null;

    /// <summary>
    /// Fired when there is a new device selected. The event is fired on start, after the plugin initialization, and on every change of selected device in the softphone.
    /// </summary>
    public event Action<SoftphoneSelectedDevice>? DeviceSelected = null;

    /// <summary>
    /// Fired when there is a new plugin's status change. Arguments are the plugin GUID, IsConnected and IsEnabled.
    /// </summary>
    public event Action<Guid, bool, bool>? StatusChanged = null;

    /// <summary>
    /// Notifies the application that the device has been reset to default. The second argument is device ID which is reset.
    /// </summary>
    public event Action<Guid, string>? DeviceReset = null;

    /// <summary>
    /// Notifies the application that the tracking of the currently active softphone device should begin and the current devices should be announced. The argument is the plugin GUID.
    /// </summary>
    public event Action<Guid>? ActiveDeviceRequested = null;

    /// <summary>
    /// Indicates whether any subscriber is currently listening for the ActiveDeviceRequested event.
    /// </summary>
    protected bool HasActiveDeviceRequestedSubscribers => ActiveDeviceRequested != null;

    // Methods to raise events
    protected void OnCallMuted() => Muted?.Invoke(_pluginGuid);
    protected void OnCallUnmuted() => Unmuted?.Invoke(_pluginGuid);
    /// <summary>
    /// The first argument is always this plugin's GUID. The second is the call id the derived class
    /// passes, forwarded unchanged. The ?. makes raising with no subscribers a no-op. Handlers run
    /// synchronously on the raising thread, and a handler's exception propagates back into the
    /// plugin code that raised it.
    /// </summary>
    protected void OnIncomingCallRinging(Guid callId) => IncomingCallRinging?.Invoke(_pluginGuid, callId);
    protected void OnOutgoingCallStarted(Guid callId) => OutgoingCallStarted?.Invoke(_pluginGuid, callId);
    protected void OnCallAccepted(Guid callId) => CallAccepted?.Invoke(_pluginGuid, callId);
    protected void OnCallAcceptedOrDeclined(Guid callId) => CallAcceptedOrDeclined?.Invoke(_pluginGuid, callId);
    protected void OnCallHeld(Guid callId) => CallHeld?.Invoke(_pluginGuid, callId);
    protected void OnCallResumed(Guid callId) => CallResumed?.Invoke(_pluginGuid, callId);
    protected void OnCallEnded(Guid callId) => CallEnded?.Invoke(_pluginGuid, callId);
    protected void OnEndCallConfirmationShowed(Guid callId) => EndCallConfirmationShowed?.Invoke(_pluginGuid, callId);
    protected void OnAllCallsEnded() => AllCallsEnded?.Invoke(_pluginGuid);

    protected void OnDeviceSelected(SoftphoneSelectedDevice selected)
    {
        // The with expression makes a copy whose PluginId is forced to this plugin's GUID, so
        // subscribers see the sender whatever the derived class filled in. The caller's record is
        // left untouched.
        SoftphoneSelectedDevice updated = selected with { PluginId = _pluginGuid };
        DeviceSelected?.Invoke(updated);
    }

    /// <summary>
    /// The argument order is isConnected then isEnabled, matching the StatusChanged subscriber
    /// signature.
    /// </summary>
    protected void OnStatusChanged(bool isConnected, bool isEnabled) => StatusChanged?.Invoke(_pluginGuid, isConnected, isEnabled);
    protected void OnDeviceReset(string deviceId) => DeviceReset?.Invoke(_pluginGuid, deviceId);
    protected void OnActiveDeviceRequested() => ActiveDeviceRequested?.Invoke(_pluginGuid);


    // Abstract methods (must be implemented)
    public abstract bool Initialize();
    public abstract bool SetActiveDevice(SoftphoneActiveDeviceInfo dev);
    public abstract void ResetActiveDevice();
    public abstract void SendSetMuteRequest(bool isMute);
    public abstract void SendAnswerCallRequest(Guid callId);
    public abstract void SendEndCallRequest(Guid callId);
    public abstract void SendHoldCallRequest(Guid callId);
    public abstract void SendFlashRequest(Guid callId);
    
    /// <summary>
    /// Sends a request to reject an incoming call.
    /// </summary>
    public abstract void SendRejectCallRequest(Guid callId);
   
    /// <summary>
    /// Sends a request to resume (unhold) a held call.
    /// </summary>
    public abstract void SendResumeCallRequest(Guid callId);

    /// <summary>
    /// IDisposable implementation.
    /// </summary>
    public abstract void Dispose();
}
