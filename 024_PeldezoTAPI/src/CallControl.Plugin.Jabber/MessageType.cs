namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// The kind of a <see cref="JabberMessage"/>.
    /// </summary>
    public enum MessageType
    {
        CallEvent,
        DeviceEvent
    }
}
