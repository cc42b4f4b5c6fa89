namespace CallControl.Plugin.Zoom;

/// <summary>
/// The features that the Zoom SDK library offers.
/// </summary>
[Flags]
public enum ZoomFeature
{
    ZoomFeature_AudioFunc = 1
}
