namespace CallControl.Plugin.Webex
{
    /// <summary>
    /// The device state or device request carried by a <see cref="WebexMessage"/>.
    /// </summary>
    public enum WebexDeviceState
    {
        DeviceAdded,
        SetActiveDevice
    }
}
