namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A D2C cloud message payload used to inform the Lens of the name for a directly attached device has been set.
/// </summary>
public record UpdateDeviceNameMessage : IncomingLensMessage
{
    /// <summary>
    /// The contents of this message.
    /// </summary>
    public PayloadSchema Payload { get; init; } = new();

    /// <summary>
    /// The object we expect to find in <c>DeviceToCloudMessage.Payload</c> for this message type.
    /// </summary>
    public record PayloadSchema
    {
        /// <summary>
        /// An omitted field leaves an empty string here, not null.
        /// </summary>
        public string DeviceId { get; init; } = "";
            
        /// <summary>
        /// This is also empty rather than null when omitted.
        /// </summary>
        public string DeviceName { get; init; } = "";
    }
}
