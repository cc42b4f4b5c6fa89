namespace CallControl.Plugin.Webex
{
    /// <summary>
    /// The kind of a <see cref="WebexMessage"/>.
    /// </summary>
    public enum WebexMessageType
    {
        CallEvent,
        DeviceEvent
    }
}
