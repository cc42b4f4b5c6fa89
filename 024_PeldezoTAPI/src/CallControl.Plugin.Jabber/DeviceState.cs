namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// The device state or device request carried by a <see cref="JabberMessage"/>.
    /// </summary>
    public enum DeviceState
    {
        DeviceAdded,
        GetActiveDevice,
        SetActiveDevice
    }
}
