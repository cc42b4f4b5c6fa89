using System;

namespace CallControlSDK
{
    /// <summary>
    /// Multi-instance softphone that owns its native handle and an optional
    /// WinVoipCallControl fallback for Bluetooth HFP devices.
    /// </summary>
    public class CallControlSoftphone : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never changed. It is 0 if the native library failed
        /// to create an instance, and that value is still passed to every later call.
        /// </summary>
        private readonly uint handle;
        private string? serialNumber;
        private SoftphoneEventHandlerDelegate? eventHandler;
        private InternalEventHandlerDelegate? internalEventHandler;
        /// <summary>
        /// Kept in a field so the delegate given to the native library stays reachable as long as
        /// this object does. The native side holds only a function pointer to it.
        /// </summary>
        private SoftphoneEventHandlerDelegate? interceptEventHandler;
        /// <summary>
        /// WinVoipCallControl or null. Typed as object to avoid a static constructor cycle with
        /// WinVoipCallControl (WinVoip settings handler) under PublishReadyToRun / Native AOT.
        /// </summary>
        private object? winVoipCallControl;
        /// <summary>
        /// Null means no fallback check is pending. ConnectBle and ConnectBleByName set it before
        /// the native call, Connect clears it, and the first ConnectFailed consumes it whether or
        /// not HFP is found.
        /// </summary>
        private string? pendingHfpId; // BT device address or name, set before ConnectBleSoftphone

        private bool disposed = false;

        public CallControlSoftphone(SoftphoneEventHandlerDelegate? eventHandler)
        {
            serialNumber = null;
            // The intercept lambda below captures the constructor parameter, not this field, so
            // clearing the field in Dispose does not stop events from being forwarded.
            this.eventHandler = eventHandler;
            // Intercept events to handle WinVoipCallControl lifecycle
            interceptEventHandler = (sdkEvent, handleId) =>
            {
                if (sdkEvent == SdkEvent.ConnectFailed)
                {
                    // Automatically create WinVoipCallControl when ConnectFailed occurs
                    // This allows WinVoipCallControl to work even when native connections fail
                    if (winVoipCallControl == null)
                    {
                        bool shouldCreateWinVoip = false;
                        ulong deviceBluetoothId = 0;

                        if (pendingHfpId != null)
                        {
                            // Check if the device supports HFP (Windows.Devices.Enumeration API)
                            // GetAwaiter().GetResult() is safe here because we're on native SDK thread,
                            // not WinRT SynchronizationContext, so no deadlock risk
                            var hfpProtocolId = WinVoipCallControl.DeviceSupportsHfpAsync(pendingHfpId)
                                .GetAwaiter().GetResult();

                            // Device supports HFP - parse Bluetooth device ID for WinVoipCallControl
                            if (hfpProtocolId != null && WinVoipCallControl.TryParseBluetoothAddress(hfpProtocolId, out deviceBluetoothId))
                            {
                                shouldCreateWinVoip = true;
                            }
                            else
                            {
                                CallControl.LogInfo($"WinVoipCallControl: Device does not support HFP or is not connected - skipping WinVoip");
                            }
                            // Cleared in both branches so a later ConnectFailed does not repeat
                            // the blocking HFP lookup for the same attempt.
                            pendingHfpId = null; // Clear after determining HFP support
                        }

                        if (shouldCreateWinVoip)
                        {
                            CallControl.LogInfo($"WinVoipCallControl: Creating WinVoipCallControl instance");
                            // Returning here means the ConnectFailed that triggered the fallback
                            // is not forwarded to the caller's handler. From now on the methods
                            // below route to the fallback instead of the native handle.
                            winVoipCallControl = new WinVoipCallControl(eventHandler!, handleId, deviceBluetoothId);
                            return;
                        }
                    }
                }
                else if (sdkEvent == SdkEvent.Disconnect)
                {
                    // Clean up WinVoipCallControl on disconnect
                    if (winVoipCallControl is WinVoipCallControl winVoip)
                    {
                        // Unlike the fallback-creation path, the Disconnect event is still
                        // forwarded after the fallback is released.
                        CallControl.LogInfo($"WinVoipCallControl: Disconnect event received, freeing WinVoipCallControl instance");
                        winVoip.Dispose();
                        winVoipCallControl = null;
                    }
                }

                // Also forward to original event handler if provided
                eventHandler?.Invoke(sdkEvent, handleId);
            };

            handle = CallControl.CreateSoftphoneHandle(interceptEventHandler);
        }

        ~CallControlSoftphone(){
            Dispose(false);
        }

        /// <summary>
        /// Connects to a headset via HID interface.
        /// </summary>
        /// <param name="serialNumber">The serial number of the device</param>
        /// <param name="internalEventHandler">The spoofing event delegate</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool Connect(string serialNumber, InternalEventHandlerDelegate internalEventHandler)
        {
            // Connecting while the fallback is active is refused; Disconnect must be called first
            // to release it.
            if (winVoipCallControl is WinVoipCallControl)
            {
                CallControl.LogInfo($"Connect: Cannot connect while WinVoipCallControl is active");
                return false;
            }
            // Clears any name or address left from an earlier BLE attempt, so a ConnectFailed for
            // this HID attempt does not start the HFP fallback.
            pendingHfpId = null;
            bool result = CallControl.ConnectSoftphone(handle, serialNumber, internalEventHandler);
            if (result)
            {
                // Both fields change only on success, so a failed connect keeps the previous
                // values. Holding internalEventHandler keeps that delegate reachable for the
                // native callbacks.
                this.serialNumber = serialNumber;
                this.internalEventHandler = internalEventHandler;
            }
            return result;
        }

        /// <summary>
        /// Connects to a headset via Bluetooth HFP using the given address.
        /// If the device does not respond as a supported headset within the timeout,
        /// WinVoipCallControl will be selected automatically.
        /// </summary>
        /// <param name="bleAddress">The Bluetooth device address of the device</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool ConnectBle(string bleAddress)
        {
            if (winVoipCallControl is WinVoipCallControl)
            {
                CallControl.LogInfo($"ConnectBle: Cannot connect while WinVoipCallControl is active");
                return false;
            }

            // Store HFP-compatible device ID early for WinVoip fallback in ConnectFailed handler
            pendingHfpId = bleAddress;
            // pendingHfpId is set before this call because ConnectFailed may be raised while the
            // call is still running or after it returns.
            bool result = CallControl.ConnectBleSoftphone(handle, bleAddress);
            if (result)
            {
                serialNumber = bleAddress;
            }
            return result;
        }

        /// <summary>
        /// Connects to a headset via Bluetooth HFP using the local device name.
        /// The device must already be paired in the OS.
        /// </summary>
        /// <param name="bleName">The local name of the device</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool ConnectBleByName(string bleName)
        {
            if (winVoipCallControl is WinVoipCallControl)
            {
                CallControl.LogInfo($"ConnectBleByName: Cannot connect while WinVoipCallControl is active");
                return false;
            }

            // Store HFP-compatible device name early for WinVoip fallback in ConnectFailed handler
            pendingHfpId = bleName;
            // A name-based connect does not update serialNumber, so SerialNumber keeps its
            // previous value.
            bool result = CallControl.ConnectBleSoftphoneByName(handle, bleName);
            return result;
        }

        /// <summary>
        /// Disconnects the softphone.
        /// </summary>
        /// <returns>A boolean indicating success or failure</returns>
        public bool Disconnect()
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
            {
                // When the fallback is active, the native softphone is not disconnected. Only the
                // fallback is torn down, and its result is returned.
                bool disconnected = winVoip.Disconnect();
                winVoip.Dispose();
                winVoipCallControl = null;
                return disconnected;
            }
            return CallControl.DisconnectSoftphone(handle);
        }

        /// <summary>
        /// Destroys the softphone handle.
        /// </summary>
        /// <returns>A boolean indicating success or failure</returns>
        public bool Destroy()
        {
            // The fallback is destroyed here but not disposed or cleared.
            if (winVoipCallControl is WinVoipCallControl winVoip)
                winVoip.Destroy();
            return CallControl.DestroySoftphoneHandle(handle);
        }

        /// <summary>
        /// Sets the call state.
        /// </summary>
        /// <param name="callState">The new call state</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool SetCallState(CallState callState)
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
                return winVoip.SetCallState(callState);
            return CallControl.SetCallState(handle, callState);
        }

        /// <summary>
        /// Sets whether the microphone is muted.
        /// </summary>
        /// <param name="muteState">The new mute state</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool SetMuteState(bool muteState)
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
                return winVoip.SetMuteState(muteState);
            return CallControl.SetMuteState(handle, muteState);
        }

        /// <summary>
        /// Sends a HID2 host volume enable command.
        /// </summary>
        public bool SetHid2HostVolControl(bool enable) { return CallControl.Hid2HostVolControl(handle, enable); }

        /// <summary>
        /// Gets the current HID protocol used.
        /// </summary>
        /// <returns>The current protocol</returns>
        public InternalProtocol GetCurrentProtocol()
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
                return winVoip.GetCurrentProtocol();
            return CallControl.GetCurrentProtocol(handle);
        }

        /// <summary>
        /// Gets the supported HID protocols.
        /// </summary>
        /// <returns>The supported protocols</returns>
        public InternalProtocol GetSupportedProtocols()
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
                return winVoip.GetSupportedProtocols();
            return CallControl.GetSupportedProtocols(handle);
        }

        /// <summary>
        /// Sends long press and short press hook switch commands.
        /// </summary>
        /// <param name="command">The command to send</param>
        /// <returns>A boolean indicating success or failure</returns>
        public bool SendInternalCommand(InternalCommand command)
        {
            // Hook switch commands have no fallback path and report failure while the fallback is
            // active.
            if (winVoipCallControl is WinVoipCallControl) return false;
            return CallControl.SendInternalCommand(handle, command);
        }

        /// <summary>
        /// Gets the device ID.
        /// </summary>
        /// <returns>The device ID</returns>
        public string? GetDeviceId()
        {
            if (winVoipCallControl is WinVoipCallControl winVoip)
                return winVoip.GetDeviceId();
            return CallControl.GetDeviceId(handle);
        }

        // Properties
        public uint Handle => handle;
        public string? SerialNumber => serialNumber;

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from issuing a second disconnect and destroy for the same
            // handle.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The finalizer path skips the fallback and the delegates because managed objects
                // may already have been finalized. It only makes the two native calls.
                if (disposing)
                {
                    // Dispose managed state (managed objects)
                    Disconnect(); // Auto-disconnect on dispose (handles WinVoipCallControl too)
                    if (winVoipCallControl is WinVoipCallControl winVoip)
                    {
                        winVoip.Dispose();
                        winVoipCallControl = null;
                    }
                    // Runs after Disconnect so the headset is released before the handle is
                    // destroyed.
                    Destroy(); // Destroy handle
                    
                    // Clear references
                    eventHandler = null;
                    internalEventHandler = null;
                }
                else
                {
                    // Finalizer path: release the native handle only
                    CallControl.DisconnectSoftphone(handle);
                    CallControl.DestroySoftphoneHandle(handle);
                }
                // Set after cleanup, so a repeated Dispose does nothing.
                disposed = true;
            }
        }
    }
}
