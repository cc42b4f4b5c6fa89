namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Device event notification observer interface.
    /// </summary>
    public interface IDeviceObserver
    {
        /// <summary>
        /// Event notification callback.
        /// </summary>
        /// <param name="notificationType">Device notification type.</param>
        /// <param name="deviceId">Device id.</param>
        /// <param name="value">Event value.</param>
        void ProcessNotification(DeviceNotificationType notificationType, string deviceId, object value);
    }
}
