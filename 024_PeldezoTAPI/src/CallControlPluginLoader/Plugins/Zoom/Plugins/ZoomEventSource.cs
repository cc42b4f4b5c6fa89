namespace CallControl.Plugin.Zoom;

/// <summary>
/// Where a Zoom audio event comes from: the Zoom SDK, or the plugin's own back-off timer.
/// </summary>
public enum ZoomEventSource
{
    SDK,
    App
}
