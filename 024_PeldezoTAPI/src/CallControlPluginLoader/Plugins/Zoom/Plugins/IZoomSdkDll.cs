namespace CallControl.Plugin.Zoom;

/// <summary>
/// The calls of the Zoom SDK library that the Zoom plugin makes: its audio channel to the Zoom client.
/// </summary>
public interface IZoomSdkDll
{
    ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion clientVersion);

    bool SetAudioDeviceV2(string deviceName, string deviceGuid, string speakerName, string speakerGuid);

    ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData command);

    ZoomFeature GetSDKAvailableFeatures();

    bool RegisterMsg(ZoomFeature feature);

    ZoomSdkErrorCode SetAudioCallBack(AudioCallBack callBack);

    ZoomSdkErrorCode DestroySdkChannel();
}
