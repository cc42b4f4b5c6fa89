namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Device event notifications publisher.
    /// </summary>
    public interface IDevicePublisher
    {
        /// <summary>
        /// Subscribe to event notifications.
        /// </summary>
        /// <param name="subscriber">Notification observer.</param>
        void Subscribe(IDeviceObserver subscriber);

        /// <summary>
        /// Unsubscribe from event notifications.
        /// </summary>
        /// <param name="subscriber">Notification observer.</param>
        void Unsubscribe(IDeviceObserver subscriber);

        /// <summary>
        /// Notify subscribers about an event.
        /// </summary>
        /// <param name="notificationType">Notification type.</param>
        /// <param name="deviceId">Device id.</param>
        /// <param name="value">Event value.</param>
        void PublishNotification(DeviceNotificationType notificationType, string deviceId, object value);
    }
}
