/*
 * Forwards each IZoomSdkDll call to a static P/Invoke entry point of the native ZoomSDKChannel
 * library and adds no logic of its own, so callers hold the interface rather than the externs. The
 * runtime looks up the library by that base name, adding the platform's usual prefix and
 * extension, when the first call is made.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// The Zoom SDK library ("ZoomSDKChannel"), which carries audio commands to the Zoom client and its audio events back.
/// </summary>
public class ZoomSdkDll : IZoomSdkDll
{
    private const string LibraryName = "ZoomSDKChannel";

    public ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion clientVersion) => NativeGetZoomClientVersion(ref clientVersion);

    public bool SetAudioDeviceV2(string deviceName, string deviceGuid, string speakerName, string speakerGuid) =>
        NativeSetAudioDeviceV2(deviceName, deviceGuid, speakerName, speakerGuid);

    public ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData command) => NativeSetAudioCmd(command);

    public ZoomFeature GetSDKAvailableFeatures() => NativeGetSDKAvailableFeatures();

    public bool RegisterMsg(ZoomFeature feature) => NativeRegisterMsg(feature);

    /// <summary>
    /// The native library keeps this delegate, so the caller must hold a reference to it for as
    /// long as callbacks may arrive, or the garbage collector may collect it.
    /// </summary>
    public ZoomSdkErrorCode SetAudioCallBack(AudioCallBack callBack) => NativeSetAudioCallBack(callBack);

    public ZoomSdkErrorCode DestroySdkChannel() => NativeDestroySdkChannel();

    /// <summary>
    /// ZoomSdkErrorCode crosses as its int value: 0 is success, 1 is failure, and any other native
    /// code comes back as an unnamed enum value.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "GetZoomClientVersion")]
    private static extern ZoomSdkErrorCode NativeGetZoomClientVersion(ref ZoomClientVersion clientVersion);

    /// <summary>
    /// CharSet.Unicode passes all four strings as UTF-16 pointers, and the Bool attribute reads the
    /// result as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "SetAudioDeviceV2", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool NativeSetAudioDeviceV2(string deviceName, string deviceGuid, string speakerName, string speakerGuid);

    [DllImport(LibraryName, EntryPoint = "SetAudioCmd")]
    private static extern ZoomSdkErrorCode NativeSetAudioCmd(ZoomAudioCmdData command);

    [DllImport(LibraryName, EntryPoint = "GetSDKAvailableFeatures")]
    private static extern ZoomFeature NativeGetSDKAvailableFeatures();

    [DllImport(LibraryName, EntryPoint = "RegisterMsg")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool NativeRegisterMsg(ZoomFeature feature);

    [DllImport(LibraryName, EntryPoint = "SetAudioCallBack")]
    private static extern ZoomSdkErrorCode NativeSetAudioCallBack(AudioCallBack callBack);

    [DllImport(LibraryName, EntryPoint = "DestroySdkChannel")]
    private static extern ZoomSdkErrorCode NativeDestroySdkChannel();
}
