namespace CallControl.Plugin.Zoom;

/// <summary>
/// The result of a Zoom SDK library call.
/// </summary>
public enum ZoomSdkErrorCode
{
    ZoomSdkErrorCode_Success,
    ZoomSdkErrorCode_Failed
}
