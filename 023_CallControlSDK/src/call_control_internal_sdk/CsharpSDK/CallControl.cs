using System;
using System.Runtime.InteropServices;

namespace CallControlSDK
{
    public static partial class CallControl
    {
        /// <summary>
        /// Every import below binds to this one native library name, so renaming the library means
        /// changing only this constant. The runtime adds the platform-specific prefix and file
        /// extension when it resolves it.
        /// </summary>
        private const string LIB_NAME = "call_control_internal_sdk";

        // Static variables to keep delegates alive and prevent GC issues
        private static EventHandlerDelegate? _activeEventHandler;
        /// <summary>
        /// Only the most recently registered delegate of each kind is held. Registering a new one
        /// drops the old reference, after which the native side must no longer call the old
        /// pointer. Delegates passed to CreateSoftphoneHandle and ConnectSoftphone are not held
        /// here, so their callers have to keep them reachable for as long as the native library may
        /// invoke them.
        /// </summary>
        private static LoggingHandlerDelegate? _activeLoggingHandler;
        /// <summary>
        /// Disconnects the softphone via HID interface (shuts the softphone down).
        /// (ccsdk_disconnect_headset)
        /// </summary>
        /// <returns>A byte where 1 means the command was sent and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "disconnect_headset",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte disconnect_headset();

        /// <summary>
        /// Shuts the softphone down.
        /// (ccsdk_shutdown)
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_shutdown",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte shutdown();

        /// <summary>
        /// Gets the device ID from the softphone.
        /// </summary>
        /// <returns>The device ID.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "get_device_id",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial IntPtr get_device_id();

        /// <summary>
        /// Sets the new call state.
        /// (ccsdk_set_call_state)
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "set_call_state",
           StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte set_call_state(CallState callState);

        /// <summary>
        /// Disconnects a specific softphone instance.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_disconnect_softphone",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_disconnect_softphone(uint handle);

        /// <summary>
        /// Destroys a specific softphone instance.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_destroy_softphone_handle",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_destroy_softphone_handle(uint handle);

        /// <summary>
        /// Sets the new call state.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_set_call_state",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_set_call_state(uint handle, CallState callState);

        /// <summary>
        /// Gets the current HID protocol.
        /// </summary>
        /// <returns>The current protocol for the specified handle.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_get_current_protocol",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial InternalProtocol ccsdk_internal_get_current_protocol(uint handle);

        /// <summary>
        /// Gets the supported HID protocols.
        /// </summary>
        /// <returns>The supported protocols for the specified handle.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_get_supported_protocols",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial InternalProtocol ccsdk_internal_get_supported_protocols(uint handle);

        /// <summary>
        /// Gets the device ID from the softphone.
        /// </summary>
        /// <returns>The device ID for the specified handle.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_get_device_id",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial IntPtr ccsdk_internal_get_device_id(uint handle);

        /// <summary>
        /// Sends long press and short press hook switch commands.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_send_command",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_send_command(uint handle, InternalCommand internalCommand);

        // ========================================
        // Documented API
        // ========================================
        
        /// <summary> 
        /// Initializes the library. Call before any other call. 
        /// (ccsdk_initialize) 
        /// </summary> 
        /// <returns>A byte where 1 means the library was initialized successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "initialize",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte initialize(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? config
        );

        /// <summary> 
        /// Registers an event handler delegate. 
        /// (ccsdk_register_event_handler) 
        /// </summary>
        /// <param name="eventHandler"> 
        /// A delegate to call for event notifications. 
        /// </param> 
        /// <returns>A byte where 1 means the event handler was registered successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "register_event_handler",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte register_event_handler(
            EventHandlerDelegate eventHandler
        );

        /// <summary> 
        /// Connects the headset via HID interface using the serial number. 
        /// (ccsdk_connect_headset) 
        /// </summary>
        /// <returns>A byte where 1 means the softphone was opened successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "connect_headset",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte connect_headset(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string serialNumber
        );

        /// <summary>
        /// Connects the headset via Bluetooth HFP using the Bluetooth address.
        /// (ccsdk_connect_bt_headset)
        /// </summary>
        /// <returns>A byte where 1 means the softphone was opened successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "connect_bt_headset",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte connect_bt_headset(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string bleAddress
        );

        /// <summary>
        /// Connects the headset via BLE using the device name.
        /// This requires the device name to be paired with the system in Windows or MacOS
        /// Linux was untested.
        /// (ccsdk_connect_bt_headset_by_name) 
        /// </summary>
        /// <param name="deviceName">The name of the device</param>
        /// <returns>A byte where 1 means the softphone was opened successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "connect_bt_headset_by_name",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte connect_bt_headset_by_name(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName
        );

        /// <summary>
        /// Sets the new mute state. 
        /// (ccsdk_set_mute_state) 
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "set_mute_state",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte set_mute_state([MarshalAs(UnmanagedType.Bool)] bool muteState);

        /// <summary>
        /// Sends a log message to the underlying SDK.
        /// (ccsdk_internal_log_msg)
        /// </summary>
        /// <param name="level">The log level</param>
        /// <param name="message">The message to log</param>
        /// <param name="length">The length of the message</param>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_log_msg",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial void ccsdk_internal_log_msg(CcsdkLogLevel level, string message, System.UInt16 length);

        // ========================================
        // Multi-instance API (new)
        // ========================================
        
        /// <summary> 
        /// Creates a new softphone instance with the given event handler. 
        /// No hardware is acquired at this point - only the callback is registered. 
        /// </summary> 
        /// <returns>A handle to the softphone instance, or 0 on error.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_create_softphone_handle",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial uint ccsdk_internal_create_softphone_handle(
            SoftphoneEventHandlerDelegate eventHandler
        );

        /// <summary> 
        /// Connects a softphone instance to a headset via HID interface. 
        /// </summary> 
        /// <returns>A byte where non-zero means the softphone was opened successfully and 0 means failure.</returns>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_connect_softphone",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_connect_softphone(
            uint handle,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string serialNumber,
            InternalEventHandlerDelegate eventHandler
        );

        /// <summary>
        /// Connects a softphone instance to a headset via BLE using a Bluetooth address.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_connect_ble_softphone",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_connect_ble_softphone(
            uint handle,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string bleAddress
        );

        /// <summary>
        /// Connects a softphone instance to a headset via BLE using the local device name.
        /// The device must already be paired in the OS.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_connect_ble_softphone_by_name",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_connect_ble_softphone_by_name(
            uint handle,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string bleName
        );

        /// <summary>
        /// Sets the mute state for a specific softphone instance.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_set_mute_state",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_set_mute_state(uint handle, [MarshalAs(UnmanagedType.Bool)] bool muteState);

        /// <summary>
        /// Sends a HID2 host volume enable command for a specific softphone instance.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_hid2_host_vol_control",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial byte ccsdk_internal_hid2_host_vol_control(
            uint handle,
            [MarshalAs(UnmanagedType.Bool)] bool enable
        );

        /// <summary>
        /// Sets a global logging handler for all SDK instances.
        /// </summary>
        [LibraryImport(LIB_NAME, EntryPoint = "ccsdk_internal_set_logging_handler",
            StringMarshalling = StringMarshalling.Utf8)]
        private static partial void ccsdk_internal_set_logging_handler(LoggingHandlerDelegate? loggingHandler);

        // Helper methods for public types
        public static bool Initialize(string? config = null) { return initialize(config) == 1; }

        /// <summary>
        /// The single-instance wrappers treat only exactly 1 as success, so any other non-zero byte
        /// reads as failure. The handle-based wrappers further down accept any non-zero value.
        /// </summary>
        public static bool ConnectHeadset(string serialNumber) { return connect_headset(serialNumber) == 1; }

        /// <summary>
        /// Connects the headset via Bluetooth HFP using the Bluetooth address.
        /// (ccsdk_connect_bt_headset)
        /// </summary>
        /// <returns>A boolean where 1 means the softphone was opened successfully and 0 means failure.</returns>
        public static bool ConnectBtHeadset(string bleAddress) { return connect_bt_headset(bleAddress) == 1; }

        /// <summary>
        /// Connects the headset via BLE using the device name.
        /// (ccsdk_connect_bt_headset_by_name)
        /// </summary>
        /// <returns>A boolean where 1 means the softphone was opened successfully and 0 means failure.</returns>
        public static bool ConnectBtHeadsetByName(string deviceName) { return connect_bt_headset_by_name(deviceName) == 1; }     

        public static bool DisconnectHeadset() { return disconnect_headset() == 1; }

        public static bool Shutdown() { return shutdown() == 1; }

        /// <summary>
        /// A null native pointer maps to null. Otherwise the UTF-8 bytes up to the first zero byte
        /// are copied into a managed string. The native buffer is not freed here, so it stays owned
        /// by the library.
        /// </summary>
        public static string? GetDeviceId(){
            var ptr = get_device_id();
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);
        }

        public static bool RegisterEventHandler(EventHandlerDelegate eventHandler)
        {
            // The field is set before the native call so the delegate is already rooted when
            // native code receives its function pointer. It stays set even if registration returns
            // failure.
            _activeEventHandler = eventHandler; // Keeping the reference for the native callback
            return register_event_handler(eventHandler) == 1;
        }

        /// <summary>
        /// A single static handler shared by all softphone instances; a new call replaces the
        /// earlier handler rather than adding to it.
        /// </summary>
        public static void SetLoggingHandler(LoggingHandlerDelegate? loggingHandler)
        {
            // Passing null clears the native handler and also releases the previously held
            // delegate.
            _activeLoggingHandler = loggingHandler; // Keeping the reference for the native callback
            ccsdk_internal_set_logging_handler(loggingHandler);
        }

        public static bool SetCallState(CallState callState) { return set_call_state(callState) == 1; }

        public static bool SetMuteState(bool muteState) { return set_mute_state(muteState) == 1; }

        // Logging helper methods (encode message length internally)
        public static void LogDebug(string message) { ccsdk_internal_log_msg(CcsdkLogLevel.Debug, message, (System.UInt16)System.Text.Encoding.UTF8.GetByteCount(message)); }
        /// <summary>
        /// The length passed is the UTF-8 byte count, not the character count: "héllo" is 5
        /// characters but 6 bytes. In the default unchecked context the UInt16 cast keeps only the
        /// low 16 bits, so a 70000-byte message reports 4464. A null message throws from
        /// GetByteCount before any native call.
        /// </summary>
        public static void LogInfo(string message) { ccsdk_internal_log_msg(CcsdkLogLevel.Info, message, (System.UInt16)System.Text.Encoding.UTF8.GetByteCount(message)); }
        public static void LogError(string message) { ccsdk_internal_log_msg(CcsdkLogLevel.Error, message, (System.UInt16)System.Text.Encoding.UTF8.GetByteCount(message)); }

        /// <summary>
        /// A return of 0 means no instance was created. The handle-based calls below pass whatever
        /// value they are given straight to the native library without checking it. The delegate
        /// must stay reachable for the lifetime of the handle.
        /// </summary>
        public static uint CreateSoftphoneHandle(SoftphoneEventHandlerDelegate eventHandler) { return ccsdk_internal_create_softphone_handle(eventHandler); }

        /// <summary>
        /// The handle must come from CreateSoftphoneHandle. Success is any non-zero byte, unlike
        /// the single-instance wrappers that require exactly 1.
        /// </summary>
        public static bool ConnectSoftphone(uint handle, string serialNumber, InternalEventHandlerDelegate eventHandler)
        { return ccsdk_internal_connect_softphone(handle, serialNumber, eventHandler) != 0; }

        public static bool ConnectBleSoftphone(uint handle, string bleAddress)
        { return ccsdk_internal_connect_ble_softphone(handle, bleAddress) != 0; }

        public static bool ConnectBleSoftphoneByName(uint handle, string bleName)
        { return ccsdk_internal_connect_ble_softphone_by_name(handle, bleName) != 0; }

        /// <summary>
        /// CallControlSoftphone calls this before DestroySoftphoneHandle on both of its dispose
        /// paths.
        /// </summary>
        public static bool DisconnectSoftphone(uint handle) { return ccsdk_internal_disconnect_softphone(handle) != 0; }

        public static bool DestroySoftphoneHandle(uint handle) { return ccsdk_internal_destroy_softphone_handle(handle) != 0; }

        public static bool SetCallState(uint handle, CallState callState) { return ccsdk_internal_set_call_state(handle, callState) != 0; }

        public static bool SetMuteState(uint handle, bool muteState) { return ccsdk_internal_set_mute_state(handle, muteState) != 0; }

        public static bool Hid2HostVolControl(uint handle, bool enable) { return ccsdk_internal_hid2_host_vol_control(handle, enable) != 0; }

        public static InternalProtocol GetCurrentProtocol(uint handle) { return ccsdk_internal_get_current_protocol(handle); }

        public static InternalProtocol GetSupportedProtocols(uint handle) { return ccsdk_internal_get_supported_protocols(handle); }

        /// <summary>
        /// Same conversion as the single-instance GetDeviceId: a null pointer gives null, otherwise
        /// a managed copy is made and the native buffer is left to the library.
        /// </summary>
        public static string? GetDeviceId(uint handle){
            var ptr = ccsdk_internal_get_device_id(handle);
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);
        }

        public static bool SendInternalCommand(uint handle, InternalCommand command) { return ccsdk_internal_send_command(handle, command) != 0; }
    }
}
