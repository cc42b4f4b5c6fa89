/*
 * Wraps an SDK softphone object: commands are forwarded to it, and its callbacks are raised again
 * as this adapter's two events. The constructor creates the softphone and hands it the general
 * event handler. Connect hands it the internal event handler. After Dispose, any later call that
 * goes through the null-conditional forwarders does nothing and returns false or the default
 * protocol value.
 */
namespace CallControl.CallControlProvider;

/// <summary>
/// CallControlSoftphone adapter implementing ICallControlSoftphoneAdapter.
/// </summary>
internal sealed class CallControlSoftphoneAdapter : ICallControlSoftphoneAdapter, IDisposable
{
    private CallControlSDK.CallControlSoftphone softphone;
    /// <summary>
    /// Holds the delegate given to the SDK in the constructor, so the adapter keeps a reference to
    /// it until Dispose clears it.
    /// </summary>
    private CallControlSDK.SoftphoneEventHandlerDelegate? softphoneEventHandlerDelegate;
    /// <summary>
    /// Set only by Connect, which passes it to the SDK. ConnectBle and ConnectBleByName pass no
    /// internal handler.
    /// </summary>
    private CallControlSDK.InternalEventHandlerDelegate? internalEventHandlerDelegate;
    /// <summary>
    /// 0 while live and 1 once disposed; it is switched atomically in Dispose.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Raised when a CallControl SDK event occurs.
    /// </summary>
    public event CallControlSDK.SoftphoneEventHandlerDelegate? OnSoftphoneEvent;

    /// <summary>
    /// Raised when an internal SDK event occurs.
    /// </summary>
    public event CallControlSDK.InternalEventHandlerDelegate? OnInternalSoftphoneEvent;

    /// <summary>
    /// Initializes a new instance of the <see cref="CallControlSoftphoneAdapter"/> class.
    /// </summary>
    public CallControlSoftphoneAdapter()
    {
        softphoneEventHandlerDelegate = OnCCSDKEvent;
        softphone = new CallControlSDK.CallControlSoftphone(softphoneEventHandlerDelegate);
    }

    /// <inheritdoc/>
    public bool Connect(string serialNumber)
    {
        // Reassigned on every Connect call, so the field always refers to the delegate passed most
        // recently.
        internalEventHandlerDelegate = OnInternalSdkEvent;
        return softphone.Connect(serialNumber, internalEventHandlerDelegate);
    }

    /// <inheritdoc/>
    public bool ConnectBle(string bleAddress) => softphone.ConnectBle(bleAddress);

    /// <inheritdoc/>
    public bool ConnectBleByName(string name) => softphone.ConnectBleByName(name);

    /// <inheritdoc/>
    public void Disconnect() => softphone?.Disconnect();

    /// <inheritdoc/>
    public void SetCallState(CallControlSDK.CallState callState) => softphone?.SetCallState(callState);

    /// <inheritdoc/>
    public void SetMuteState(bool muted) => softphone?.SetMuteState(muted);

    /// <inheritdoc/>
    public bool SetHid2HostVolControl(bool enabled) => softphone?.SetHid2HostVolControl(enabled) ?? false;

    /// <inheritdoc/>
    public void SendInternalCommand(CallControlSDK.InternalCommand command) => softphone?.SendInternalCommand(command);

    /// <inheritdoc/>
    public CallControlSDK.InternalProtocol GetSupportedProtocols() => softphone?.GetSupportedProtocols() ?? default(CallControlSDK.InternalProtocol);

    /// <inheritdoc/>
    public CallControlSDK.InternalProtocol GetCurrentProtocol() => softphone?.GetCurrentProtocol() ?? default(CallControlSDK.InternalProtocol);

    /// <inheritdoc/>
    public void Dispose()
    {
        // The first caller swaps 0 for 1 and goes on; every later or concurrent caller reads back
        // 1 and returns, so the cleanup runs once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Subscribers are dropped before the softphone is disposed, so any SDK callback that
        // arrives during disposal finds no handler to invoke.
        OnSoftphoneEvent = null;
        OnInternalSoftphoneEvent = null;
        softphoneEventHandlerDelegate = null;
        internalEventHandlerDelegate = null;

        softphone?.Dispose();
        softphone = null!;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Relays the SDK callback with its event and handle unchanged; with no subscribers the event
    /// is dropped.
    /// </summary>
    private void OnCCSDKEvent(CallControlSDK.SdkEvent sdkEvent, uint handle)
        => OnSoftphoneEvent?.Invoke(sdkEvent, handle);

    private void OnInternalSdkEvent(CallControlSDK.InternalEvent internalEvent, uint handle)
        => OnInternalSoftphoneEvent?.Invoke(internalEvent, handle);
}
